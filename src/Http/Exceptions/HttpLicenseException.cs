namespace Shared.Http.Exceptions
{
    /// <summary>
    /// The controller's user licence limit is reached.
    /// </summary>
    public class HttpLicenseException : HttpException
    {
        public HttpLicenseException(string body) : base(402, body, "HTTP 402 Payment Required")
        {
        }
    }
}
