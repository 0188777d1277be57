/*
 * Status 412 as its own type, with its own fixed message.
 */
namespace Shared.Http.Exceptions
{
    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string body) : base(412, body, "HTTP 412 Precondition Failed")
        {
        }
    }
}
