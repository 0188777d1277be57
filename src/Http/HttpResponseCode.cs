namespace Shared.Http
{
    public static class HttpResponseCode
    {
        /// <summary>
        /// True for the statuses that reject what the user entered (400 Bad Request, 401
        /// Unauthorized, 403 Forbidden), as opposed to server or transport failures.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode is 400 or 401 or 403;
        }
    }
}
