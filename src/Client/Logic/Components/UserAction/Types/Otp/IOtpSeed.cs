namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What the controller answered to an OTP initialization: the kind of second factor and what it needs.
/// </summary>
public interface IOtpSeed
{
    /// <summary>
    /// The kind of code to type (code seeds only).
    /// </summary>
    string InputType => null;
}
