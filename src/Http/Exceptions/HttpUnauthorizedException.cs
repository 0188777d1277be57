/*
 * Status 401 as its own type, with a fixed message.
 */
namespace Shared.Http.Exceptions
{
    public class HttpUnauthorizedException : HttpException
    {
        public HttpUnauthorizedException(string body) : base(401, body, "HTTP 401 Unauthorized")
        {
        }
    }
}
