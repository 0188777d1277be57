using Shared.Client.Logic.Components.Ui.Types;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A FIDO2 security key signs the controller's challenge (or registers itself when IsRegistrationFlow); the
/// key's answer is what goes to the controller as the OTP.
/// </summary>
public class FIDO2Otp(string challenge, bool isRegistrationFlow) : IOtpSeed
{
    public string Challenge { get; } = challenge;
    public bool IsRegistrationFlow { get; } = isRegistrationFlow;

    /// <summary>
    /// Asks the key (blocks while it works). Gives the key's answer, or none with PinRequired (ask for the PIN)
    /// or an error to show.
    /// </summary>
    public (string Otp, bool PinRequired, ErrorMessage Error) CreateOtp(string pin)
    {
        var result = IsRegistrationFlow
            ? Fido2Wrapper.shim_fido2_make_credential(Challenge, pin, out var otp)
            : Fido2Wrapper.shim_fido2_get_assertion(Challenge, pin, out otp);
        return result switch
        {
            Fido2Wrapper.Fido2Result.OK => (otp, false, null),
            Fido2Wrapper.Fido2Result.PIN_REQUIRED when !string.IsNullOrEmpty(pin) =>
                (null, true, new ErrorMessage("The security key PIN is incorrect.")),
            Fido2Wrapper.Fido2Result.PIN_REQUIRED => (null, true, null),
            Fido2Wrapper.Fido2Result.NO_DEVICE => (null, false, new ErrorMessage("No security key was found.")),
            _ => (null, false, new ErrorMessage("The security key could not sign in."))
        };
    }
}
