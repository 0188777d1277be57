using System;

namespace Shared.Http.Exceptions
{
    /// <summary>
    /// An HTTP response with an error status. The subclasses name the statuses callers handle;
    /// FromStatus picks the right one.
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(int statusCode, string body, string message = null)
            : base(message ?? $"HTTP {statusCode}")
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }

        /// <summary>
        /// The response body as text (the controller's JSON error object), or null.
        /// </summary>
        public string Body { get; }

        public static HttpException FromStatus(int statusCode, string body)
        {
            return statusCode switch
            {
                303 => new HttpSeeOtherException(body),
                401 => new HttpUnauthorizedException(body),
                402 => new HttpLicenseException(body),
                404 => new HttpNotFoundException(body),
                405 => new HttpNotAllowedException(body),
                406 => new HttpNotAcceptableException(body),
                412 => new HttpPreconditionFailedException(body),
                500 => new HttpInternalServerError(body),
                _ => new HttpException(statusCode, body)
            };
        }
    }
}
