namespace Shared.Extensions
{
    public static class LogExtensions
    {
        /// <summary>
        /// Prefixes a log message with the name of the component that writes it: "[caller] message".
        /// </summary>
        public static string CreateCallerLog(this string caller, string message)
        {
            return $"[{caller}] {message}";
        }
    }
}
