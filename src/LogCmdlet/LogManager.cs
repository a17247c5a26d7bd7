using System;
using System.IO;
using LogCmdlet.API.Interfaces;

namespace LogCmdlet
{
    /// <summary>
    /// Log levels; callers also pass them as plain numbers (0 for debug detail).
    /// </summary>
    public static class LogMessageType
    {
        public const int MESSAGE = 1;
        public const int ERROR = 3;
    }
}

namespace LogCmdlet.API.Interfaces
{
    public interface ILogManager
    {
        void WriteDBLog(int level, string message, object data = null, string requestId = null);
        void WriteToAllLogs(int level, string message);
    }
}

namespace LogCmdlet.API
{
    /// <summary>
    /// Appends each entry as one line (time, level, request id, message) to a log file.
    /// </summary>
    public class LogManager : ILogManager
    {
        private readonly string _path;
        private readonly object _lock = new object();

        public LogManager(string path)
        {
            _path = path;
        }

        public void WriteDBLog(int level, string message, object data = null, string requestId = null)
        {
            lock (_lock)
            {
                File.AppendAllText(_path, $"{DateTime.Now:O}\t{level}\t{requestId}\t{message}{Environment.NewLine}");
            }
        }

        public void WriteToAllLogs(int level, string message)
        {
            WriteDBLog(level, message);
        }
    }
}
