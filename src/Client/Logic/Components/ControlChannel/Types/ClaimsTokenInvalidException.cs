using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class ClaimsTokenInvalidException : Exception
    {
        public ClaimsTokenInvalidException(string message, Exception innerException, string tokenId)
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
