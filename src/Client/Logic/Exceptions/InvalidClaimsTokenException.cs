using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// The controller rejected the claims token as invalid.
    /// </summary>
    public class InvalidClaimsTokenException : Exception
    {
        public InvalidClaimsTokenException(string message) : base(message)
        {
        }
    }
}
