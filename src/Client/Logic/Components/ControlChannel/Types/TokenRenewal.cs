namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway asks for a renewed token (Id) within TimeLeft seconds.
    /// </summary>
    public class TokenRenewal
    {
        public TokenRenewal(string id, int timeLeft)
        {
            Id = id;
            TimeLeft = timeLeft;
        }

        public string Id { get; }
        public int TimeLeft { get; }
    }
}
