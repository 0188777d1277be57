namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A second factor the controller checks for up to Timeout seconds (RADIUS challenge, push).
/// </summary>
public abstract class OtpSeedWithTimeout(int timeout) : IOtpSeed
{
    public int Timeout { get; } = timeout;
}
