using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// A failure with a text for the user, carried as the ErrorMessage that the UI shows.
    /// </summary>
    public class ErrorMessageException : Exception
    {
        public ErrorMessageException(string message) : this(message, 0)
        {
        }

        public ErrorMessageException(string message, int code) : base(message)
        {
            ErrorMessage = new ErrorMessage(message, code);
        }

        /// <summary>
        /// The detail (e.g. the controller's own reason) follows the message in brackets.
        /// </summary>
        public ErrorMessageException(string message, string detail)
            : this(string.IsNullOrEmpty(detail) ? message : $"{message} ({detail})")
        {
        }

        public ErrorMessage ErrorMessage { get; }
    }
}
