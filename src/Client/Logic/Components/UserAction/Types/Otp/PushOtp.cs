namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A push to the user's device; with SendPassword the password goes to the controller in place of a code.
/// </summary>
public class PushOtp(bool sendPassword, int timeout) : OtpSeedWithTimeout(timeout)
{
    /// <summary>
    /// The text sent as the OTP of a push when no password is sent.
    /// </summary>
    public const string PushOtpValue = "push";

    public bool SendPassword { get; } = sendPassword;
}
