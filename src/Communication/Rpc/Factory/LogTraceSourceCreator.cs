/*
 * Routes System.Diagnostics tracing, such as JsonRpc's, into the application's Log.
 * CreateDefaultTraceSource builds a TraceSource that passes every level and whose only listener is
 * LogTraceListener. Each TraceEvent and TraceData call goes through WriteEvent, which picks the
 * Log method from the event type and prefixes the source name. Raw Write and WriteLine text goes
 * to trace level, prefixed with the listener's name.
 */
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Communication.Rpc.Factory
{
    public static class LogTraceSourceCreator
    {
        /// <summary>
        /// A trace source for JsonRpc whose events go to Log: errors and warnings as such,
        /// information at debug level, the message traffic at trace level.
        /// </summary>
        public static TraceSource CreateDefaultTraceSource(string name)
        {
            var traceSource = new TraceSource(name, SourceLevels.All);
            // Removes any listener the source starts with, such as the default one, so that events
            // reach Log alone.
            traceSource.Listeners.Clear();
            traceSource.Listeners.Add(new LogTraceListener(name));
            return traceSource;
        }

        private sealed class LogTraceListener : TraceListener
        {
            public LogTraceListener(string name) : base(name)
            {
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType,
                                             int id, string message)
            {
                WriteEvent(source, eventType, message);
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType,
                                             int id, string format, params object[] args)
            {
                // Formats only when there are arguments. A message that contains braces but has no
                // arguments is passed on as written, instead of making string.Format throw.
                WriteEvent(source, eventType, args == null || args.Length == 0 ? format : string.Format(format, args));
            }

            public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType,
                                           int id, object data)
            {
                // A null data object gives a null message, which is still logged with its source
                // prefix.
                WriteEvent(source, eventType, data?.ToString());
            }

            public override void Write(string message) => Log.Trace($"[{Name}] {message}");

            public override void WriteLine(string message) => Log.Trace($"[{Name}] {message}");

            private static void WriteEvent(string source, TraceEventType eventType, string message)
            {
                var line = $"[{source}] {message}";
                // Critical and Error both become errors, and Information is lowered to debug.
                // Verbose, Start, Stop and every other type fall through to trace.
                switch (eventType)
                {
                    case TraceEventType.Critical:
                    case TraceEventType.Error:
                        Log.Error(line);
                        break;
                    case TraceEventType.Warning:
                        Log.Warn(line);
                        break;
                    case TraceEventType.Information:
                        Log.Debug(line);
                        break;
                    default:
                        Log.Trace(line);
                        break;
                }
            }
        }
    }
}
