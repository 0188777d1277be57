/*
 * Status 405 as its own type, with a fixed message.
 */
namespace Shared.Http.Exceptions
{
    public class HttpNotAllowedException : HttpException
    {
        public HttpNotAllowedException(string body) : base(405, body, "HTTP 405 Method Not Allowed")
        {
        }
    }
}
