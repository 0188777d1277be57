/*
 * Status 404 as its own type, with a fixed message.
 */
namespace Shared.Http.Exceptions
{
    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string body) : base(404, body, "HTTP 404 Not Found")
        {
        }
    }
}
