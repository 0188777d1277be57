using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The claims token must be renewed with the user's help: the password again (renewCredentials), the
/// certificate (renewCertificate, renewCertificatePin) or the external identity provider (renewExternal).
/// The UI answers with Password / Pin and Submit.
/// </summary>
public class TokenRenewalAction : UserAction
{
    private const string FixedId = "token-renewal";
    private readonly string _type;

    public TokenRenewalAction(string type, string message)
        : base(FixedId, message, null!, null!, false)
    {
        _type = type;
    }

    [JsonIgnore]
    public string Password { get; set; }

    [JsonIgnore]
    public string Pin { get; set; }

    public override string Type => _type;
}
