/*
 * Writes each info or error message as one line to the log file path that the filesystem object
 * supplies, prefixed with a local timestamp to the millisecond and the level name.
 */
using System;
using System.IO;

namespace Fenrevel.SignaLink
{
    /// <summary>
    /// Appends one time-stamped line a message to the application's log file.
    /// </summary>
    public class EventLogger : ILogger
    {
        private readonly IApplicationFilesystem _filesystem;
        private readonly object _sync = new object();

        public EventLogger(IApplicationFilesystem filesystem)
        {
            _filesystem = filesystem;
        }

        public void LogInfo(string message) => Write("INFO", message);

        public void LogError(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            // The lock keeps concurrent calls on this logger from interleaving their appends.
            lock (_sync)
            {
                File.AppendAllText(_filesystem.LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
    }
}
