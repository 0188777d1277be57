using System;

namespace Shared.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message with those of the inner exceptions: "outer (inner (innermost))".
        /// </summary>
        public static string GetMessage(this Exception exception)
        {
            if (exception == null)
            {
                return string.Empty;
            }

            return exception.InnerException == null
                ? exception.Message
                : $"{exception.Message} ({exception.InnerException.GetMessage()})";
        }
    }
}
