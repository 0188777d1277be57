namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway revokes the token for Reason; it stops being accepted in TimeLeft seconds.
    /// </summary>
    public class TokenRevocation
    {
        public TokenRevocation(string id, string reason, int timeLeft)
        {
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public string Reason { get; }
        public int TimeLeft { get; }
    }
}
