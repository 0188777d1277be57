/*
 * Status 303 as its own type, with a fixed message.
 */
namespace Shared.Http.Exceptions
{
    public class HttpSeeOtherException : HttpException
    {
        public HttpSeeOtherException(string body) : base(303, body, "HTTP 303 See Other")
        {
        }
    }
}
