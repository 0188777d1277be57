namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// A connection failure with a text for the user; callers may retry.
    /// </summary>
    public class IOErrorMessageException : ErrorMessageException
    {
        public IOErrorMessageException(string message) : base(message)
        {
        }
    }
}
