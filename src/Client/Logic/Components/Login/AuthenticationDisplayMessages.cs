namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// The texts a sign-in shows for its provider kind.
    /// </summary>
    public class AuthenticationDisplayMessages(string authenticationFailed)
    {
        /// <summary>
        /// Shown when the controller rejects the credentials (401).
        /// </summary>
        public string AuthenticationFailed { get; } = authenticationFailed;
    }
}
