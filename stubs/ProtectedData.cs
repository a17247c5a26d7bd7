// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which .NET supports on
// Windows only. It encrypts for real: AES-GCM with a random key made on first use and kept in
// ~/.dpapi-standin.key, readable by the current user only; the scope is not used.
using System;
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private static byte[] GetKey()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-standin.key");
            if (!File.Exists(path))
            {
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            return File.ReadAllBytes(path);
        }

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var result = new byte[NonceSize + TagSize + userData.Length];
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            nonce.CopyTo(result, 0);
            using (var aes = new AesGcm(GetKey(), TagSize))
            {
                aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            }
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var data = encryptedData.AsSpan();
            var result = new byte[data.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(GetKey(), TagSize))
            {
                aes.Decrypt(data.Slice(0, NonceSize), data.Slice(NonceSize + TagSize), data.Slice(NonceSize, TagSize), result, optionalEntropy);
            }
            return result;
        }
    }
}
