namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 406 Not Acceptable (API version not supported).
    /// </summary>
    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string body, string message = null) : base(406, body, message ?? "HTTP 406 Not Acceptable")
        {
        }
    }
}
