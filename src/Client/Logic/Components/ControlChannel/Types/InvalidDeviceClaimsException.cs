/*
 * Exception for device claims found invalid, keeping the underlying failure as its inner
 * exception.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class InvalidDeviceClaimsException : Exception
    {
        public InvalidDeviceClaimsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
