namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A new TOTP secret to enrol (shown as text, barcode and otpauth URL) before the first code.
/// </summary>
public class SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType) : IOtpSeed
{
    public string Secret { get; } = secret;
    public string Barcode { get; } = barcode;
    public string OtpAuthUrl { get; } = otpAuthUrl;
    public string InputType { get; } = inputType;
}
