namespace Shared.Http.Exceptions
{
    /// <summary>
    /// The API version is not supported.
    /// </summary>
    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string body) : base(406, body, "HTTP 406 Not Acceptable")
        {
        }
    }
}
