namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway removed this client's session.
    /// </summary>
    public class SessionRemoved
    {
        public SessionRemoved(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }
}
