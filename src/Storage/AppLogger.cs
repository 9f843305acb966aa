using System;
using System.IO;
using System.Text;

namespace UyapImzaPro.Core.Storage
{
    /// <summary>
    /// Appends one UTF-8 line per entry to a log file: the local time, the level, the category and
    /// the message, followed by the exception's message when one is given.
    /// </summary>
    public class AppLogger
    {
        private readonly string _logFilePath;
        /// <summary>
        /// The service logs from thread-pool threads, so appends to the one file are serialised.
        /// </summary>
        private readonly object _writeLock = new object();

        public AppLogger(string logFilePath)
        {
            _logFilePath = logFilePath;
        }

        public void Success(string category, string message)
        {
            Write("SUCCESS", category, message, null);
        }

        public void Warn(string category, string message)
        {
            Write("WARN", category, message, null);
        }

        /// <summary>
        /// The exception may be null, as for a wrong or locked PIN.
        /// </summary>
        public void Error(string category, string message, Exception exception)
        {
            Write("ERROR", category, message, exception);
        }

        private void Write(string level, string category, string message, Exception exception)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}: {3}", DateTime.Now, level, category, message);
            if (exception != null)
            {
                line += " - " + exception.Message;
            }

            lock (_writeLock)
            {
                File.AppendAllText(_logFilePath, line + Environment.NewLine, new UTF8Encoding(false));
            }
        }
    }
}
