using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for a second factor: an OTP remedy of a gateway, or the MFA the controller asks for while renewing the
/// claims token. The seed decides what the UI shows: a code (with an enrolment secret or a RADIUS challenge),
/// a push or a FIDO2 key. The UI answers with Otp / Fido2Pin and Submit. StopTask stops a running check.
/// </summary>
public class OtpAction : UserAction
{
    private volatile bool _stopped;

    public OtpAction(string id, string message, RemedyProperties remedyProperties, string groupId = null)
        : base(id, message, remedyProperties, groupId)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }

    [JsonIgnore]
    public IOtpSeed Seed { get; private set; }

    public string ChallengeMessage { get; set; }
    public string Secret { get; set; }
    public string Barcode { get; set; }
    public string OtpAuthUrl { get; set; }
    public string InputType { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; }
    public bool FIDO2PinRequired { get; set; }
    public bool WaitingPush { get; set; }

    [JsonIgnore]
    public string Otp { get; set; }

    [JsonIgnore]
    public string Fido2Pin { get; set; }

    [JsonIgnore]
    public bool Stopped => _stopped;

    public override string Type => "mfa";

    /// <summary>
    /// Shows what the seed asks for. A null seed asks for a plain code.
    /// </summary>
    public void ApplySeed(IOtpSeed seed)
    {
        Seed = seed;
        ChallengeMessage = (seed as RadiusChallenge)?.ResponseMessage;
        Secret = (seed as SecretOtp)?.Secret;
        Barcode = (seed as SecretOtp)?.Barcode;
        OtpAuthUrl = (seed as SecretOtp)?.OtpAuthUrl;
        InputType = seed?.InputType;
        Push = seed is PushOtp;
        FIDO2 = seed is FIDO2Otp;
        FIDO2PinRequired = false;
        WaitingPush = false;
    }

    /// <summary>
    /// Allows a new check after StopTask.
    /// </summary>
    public void StartTask()
    {
        _stopped = false;
    }

    public void StopTask()
    {
        _stopped = true;
        WaitingPush = false;
    }
}
