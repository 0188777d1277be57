/*
 * Each level method passes its own LogLevel to Write, which drops the message if it is below
 * Level, builds one line, then writes it under the shared lock. The line goes to stderr and, once
 * Initialize has set the file path, is also appended to that file. Level can be changed at any
 * time, and subscribers are told of each real change.
 */
using System;
using System.Globalization;
using System.IO;

namespace Shared.Debug
{
    /// <summary>
    /// Writes "timestamp level message" lines to stderr and, once Initialize has been called, appends
    /// them to a file in the log directory. Messages below Level are dropped.
    /// </summary>
    public static class Log
    {
        private static readonly object Lock = new object();
        private static LogLevel _level = LogLevel.Info;
        private static string _logFile;

        public static event LogLevelChangedDelegate OnLogLevelChanged;

        public static LogLevel Level
        {
            get => _level;
            set
            {
                // Setting the same level again raises no OnLogLevelChanged event.
                if (_level == value)
                {
                    return;
                }

                _level = value;
                OnLogLevelChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Lower values are more verbose, so this is also true when Level is Trace or Dump.
        /// </summary>
        public static bool IsDebugEnabled => _level <= LogLevel.Debug;
        public static bool IsTraceEnabled => _level <= LogLevel.Trace;

        /// <summary>
        /// Creates the directory if needed; from then on every line is also appended to
        /// logDirectory/application.log.
        /// </summary>
        public static void Initialize(string logDirectory)
        {
            Directory.CreateDirectory(logDirectory);
            lock (Lock)
            {
                _logFile = Path.Combine(logDirectory, "application.log");
            }
        }

        public static void Dump(string message) => Write(LogLevel.Dump, message);
        public static void Trace(string message) => Write(LogLevel.Trace, message);
        public static void Debug(string message) => Write(LogLevel.Debug, message);
        public static void Info(string message) => Write(LogLevel.Info, message);
        public static void Warn(string message) => Write(LogLevel.Warn, message);
        public static void Error(string message) => Write(LogLevel.Error, message);
        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        private static void Write(LogLevel level, string message)
        {
            // With Level at Info (3), a Debug (2) message returns here and Warn (4) is written.
            if (level < _level)
            {
                return;
            }

            // The level name is left-aligned and padded to five characters, so "INFO" becomes
            // "INFO " and messages line up under "DEBUG" or "ERROR".
            var line = $"{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)} " +
                       $"{level.ToString().ToUpperInvariant(),-5} {message}";
            // One lock covers the stderr write and the file append, so lines from different
            // threads never interleave. Initialize sets _logFile under this same lock, so lines
            // written after it returns reach the file.
            lock (Lock)
            {
                Console.Error.WriteLine(line);
                if (_logFile == null)
                {
                    return;
                }

                try
                {
                    // The file is opened again for each line; if the append fails, the line still
                    // appears on stderr, followed by a note about the failure.
                    File.AppendAllText(_logFile, line + Environment.NewLine);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine($"Could not write to log file '{_logFile}': {e.Message}");
                }
            }
        }
    }
}
