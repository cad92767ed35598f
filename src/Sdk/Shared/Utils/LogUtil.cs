using System;
using System.IO;

namespace TorroRia.Sdk.Shared.Utils
{
    /// <summary>
    /// Writes the updater's log: one daily file under the user's temp folder
    /// </summary>
    public static class LogUtil
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Appends one time-stamped line; never throws
        /// </summary>
        public static void WriteLog(Type type, string? methodName, string message)
        {
            try
            {
                var directory = Path.Combine(Path.GetTempPath(), "TorroRia", "Logs");
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type?.FullName}.{methodName}] {message}{Environment.NewLine}";
                lock (_lock)
                {
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(Path.Combine(directory, $"{DateTime.Now:yyyyMMdd}.log"), line);
                }
            }
            catch
            {
                // logging must not break the caller
            }
        }
    }
}
