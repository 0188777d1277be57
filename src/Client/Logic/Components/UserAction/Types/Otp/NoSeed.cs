namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user's second factor is set up already; only a code is asked for.
/// </summary>
public class NoSeed(string inputType) : IOtpSeed
{
    public string InputType { get; } = inputType;
}
