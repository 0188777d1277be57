using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// The peer (controller, gateway or VPN driver) does not accept this client's API version;
    /// retrying cannot help.
    /// </summary>
    public class ApiVersionIncompatibleException : Exception
    {
        public ApiVersionIncompatibleException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
