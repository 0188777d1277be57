using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// What the caller of an authentication must still act on after the tokens are stored.
    /// </summary>
    public class PostAuthenticationResponse
    {
        public PasswordWarningContract PasswordWarning { get; set; }
    }
}
