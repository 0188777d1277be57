/*
 * Status 500 as its own type, with a fixed message.
 */
namespace Shared.Http.Exceptions
{
    public class HttpInternalServerError : HttpException
    {
        public HttpInternalServerError(string body) : base(500, body, "HTTP 500 Internal Server Error")
        {
        }
    }
}
