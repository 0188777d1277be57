namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// One answer to an OTP (or reason) remedy for the controller. State is the RADIUS challenge state, Timeout the
/// extra seconds the controller may take (push).
/// </summary>
public class OtpRequestInformation
{
    public OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state = null, int timeout = 0,
        bool sendPassword = false, bool push = false, bool fido2 = false)
    {
        RemedyProperties = remedyProperties;
        Otp = otp;
        State = state;
        Timeout = timeout;
        SendPassword = sendPassword;
        Push = push;
        FIDO2 = fido2;
    }

    public RemedyProperties RemedyProperties { get; }
    public string Otp { get; set; }
    public string State { get; }
    public int Timeout { get; }
    public bool SendPassword { get; }
    public bool Push { get; }
    public bool FIDO2 { get; }

    public override string ToString()
    {
        return $"[{RemedyProperties}], State: {State}, Timeout: {Timeout}, Push: {Push}, FIDO2: {FIDO2}, Otp: ***";
    }
}
