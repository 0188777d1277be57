using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// One answer to a password remedy: the password, a SAML response, an OIDC id token or certificate-signed data,
/// whichever the identity provider gives.
/// </summary>
public class EnterPasswordInfo
{
    public EnterPasswordInfo(RemedyProperties remedyProperties, string password = null, string samlToken = null,
        string idToken = null, SignedData signedData = null)
    {
        RemedyProperties = remedyProperties;
        Password = password;
        SamlToken = samlToken;
        IdToken = idToken;
        SignedData = signedData;
    }

    public RemedyProperties RemedyProperties { get; }
    public string Password { get; }
    public string SamlToken { get; }
    public string IdToken { get; }
    public SignedData SignedData { get; }

    public override string ToString()
    {
        return $"[{RemedyProperties}], Password: {(Password == null ? "none" : "***")}, SAML: {SamlToken != null}, " +
               $"IdToken: {IdToken != null}, SignedData: {SignedData != null}";
    }
}
