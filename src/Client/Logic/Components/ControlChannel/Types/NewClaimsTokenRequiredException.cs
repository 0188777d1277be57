using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class NewClaimsTokenRequiredException : Exception
    {
        public NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId)
            : base(message, innerException)
        {
            TokenId = tokenId;
        }

        /// <summary>
        /// The id of the token the gateway refused.
        /// </summary>
        public string TokenId { get; }
    }
}
