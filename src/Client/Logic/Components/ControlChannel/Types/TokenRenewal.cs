namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway asks for a renewed token within TimeLeft seconds.
    /// </summary>
    public class TokenRenewal
    {
        public TokenRenewal(string id, int timeLeft)
        {
            TimeLeft = timeLeft;
        }

        public int TimeLeft { get; }
    }
}
