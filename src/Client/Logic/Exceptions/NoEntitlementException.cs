using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// The sign-in succeeded but the user is entitled to no site.
    /// </summary>
    public class NoEntitlementException : Exception
    {
        public NoEntitlementException() : base("The user has no entitlement token.")
        {
        }
    }
}
