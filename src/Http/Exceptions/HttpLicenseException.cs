namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 402 Payment Required (the controller's user licence limit is reached).
    /// </summary>
    public class HttpLicenseException : HttpException
    {
        public HttpLicenseException(string body, string message = null) : base(402, body, message ?? "HTTP 402 Payment Required")
        {
        }
    }
}
