/*
 * Appends lines to one log file per instance, optionally prefixed with a timestamp. Size-based
 * rotation is checked only when a Logger is constructed. Write errors are swallowed, so WriteToLog
 * does not throw to callers.
 */
using System;
using System.IO;

namespace TelneRio.Utils
{
    class Logger
    {
        internal enum LogLevel
        {
            Error = 1,
            Warning,
            Information
        };

        /// <summary>
        /// The size threshold in bytes, 100,000,000, checked against the existing file's length.
        /// </summary>
        private const int MAXIMUM_LOGFILE_SIZE = 100000000;
        private const string LOGGER_ARCHIVE_DATE_FORMAT = "yyyyMMddHHmmss";
        private const string LOGGER_LOGS_DATE_FORMAT = "[yyyy-MM-dd HH:mm:ss]";

        private readonly string LogDirectoryPath;
        private readonly string LogFileName;
        public readonly string LogFileFullPath;
        private readonly bool WriteTimestamps;
        // Writes come from several threads (stdout and stderr of the program, the WMI event), and
        // a second AppendAllText on an open file fails, which would drop the line.
        private readonly object WriteLock = new object();

        internal Logger(string logDir, string componentName, bool timeStamps = true)
        {
            LogDirectoryPath = logDir;
            LogFileName = componentName;
            WriteTimestamps = timeStamps;

            LogFileFullPath = Path.Combine(LogDirectoryPath, LogFileName + ".log");

            if (File.Exists(LogFileFullPath) && (new FileInfo(LogFileFullPath).Length > MAXIMUM_LOGFILE_SIZE))
            {
                // An oversized file is renamed with a yyyyMMddHHmmss timestamp prefix, so the next
                // write starts a new file under the original name.
                File.Move(LogFileFullPath, Path.Combine(LogDirectoryPath, DateTime.Now.ToString(LOGGER_ARCHIVE_DATE_FORMAT) + "_" + LogFileName + ".log"));
            }

            // Rotation runs before this check, and if the directory is absent there can be no file
            // in it to rotate.
            if (!Directory.Exists(LogDirectoryPath))
            {
                Directory.CreateDirectory(LogDirectoryPath);
            }
        }

        internal void WriteToLog(string message)
        {
            // The lock covers the whole try block, so a failed append loses only this one message.
            lock (WriteLock)
            try {
                if (WriteTimestamps)
                {
                    File.AppendAllText(LogFileFullPath, DateTime.Now.ToString(LOGGER_LOGS_DATE_FORMAT) + " : " + message + Environment.NewLine);
                } 
                else
                {
                    File.AppendAllText(LogFileFullPath, message + Environment.NewLine);
                }
            } catch(Exception) { }
        }

        internal void WriteToLog(Exception exception)
        {
            lock (WriteLock)
            try
            {
                // Exceptions are always timestamped, even in a logger created without timestamps.
                File.AppendAllText(LogFileFullPath, DateTime.Now.ToString(LOGGER_LOGS_DATE_FORMAT) + " : " + exception.Message + Environment.NewLine + exception.StackTrace + Environment.NewLine);
            } catch(Exception)  { }
        }
    }
}
