namespace Shared.Debug
{
    /// <summary>
    /// Ordered from the most verbose to the least, so "Log.Level > LogLevel.Debug" means less verbose
    /// than debug. The integer values are the ones exchanged with the native libraries.
    /// </summary>
    public enum LogLevel
    {
        Dump = 0,
        Trace = 1,
        Debug = 2,
        Info = 3,
        Warn = 4,
        Error = 5,
        Fatal = 6
    }

    public delegate void LogLevelChangedDelegate(LogLevel logLevel);
}
