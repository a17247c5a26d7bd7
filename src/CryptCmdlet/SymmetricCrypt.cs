using System;
using System.Security.Cryptography;
using System.Text;
using CryptCmdlet.Workers;

namespace CryptCmdlet.Workers
{
    /// <summary>
    /// Unprotects bytes with DPAPI for the current user.
    /// </summary>
    public class DPAPIWorker
    {
        public byte[] Decrypt(byte[] data)
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
    }
}

namespace CryptCmdlet.API
{
    /// <summary>
    /// Decrypts settings stored as base64 of the protected UTF-8 text.
    /// </summary>
    public class SymmetricCrypt
    {
        private readonly DPAPIWorker _worker;

        public SymmetricCrypt(DPAPIWorker worker)
        {
            _worker = worker;
        }

        public string DecryptFromString(string value)
        {
            return Encoding.UTF8.GetString(_worker.Decrypt(Convert.FromBase64String(value)));
        }
    }
}
