// The stand-in hosts' configuration (hosts.json): ports, identity providers, users and sites that
// the stand-in controller and gateway answer from. Stands in for a controller's administration data.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hosts;

public class HostsConfig
{
    /// <summary>0 = any free port.</summary>
    public int ControllerPort { get; set; }
    public int GatewayPort { get; set; }
    public int IdentityProviderPort { get; set; }
    /// <summary>How long the controller holds each answer (a slow controller); 0 = none.</summary>
    public int ControllerDelayMilliseconds { get; set; }
    /// <summary>The driver service's socket; null = DIR/driver.sock.</summary>
    public string DriverSocket { get; set; }
    /// <summary>The identity provider the written profile URL names.</summary>
    public string ProfileProvider { get; set; } = "local";
    public string ProfileName { get; set; } = "Stand-in";
    public int ClaimsTokenMinutes { get; set; } = 60;
    public int EntitlementTokenMinutes { get; set; } = 60;
    public int CertificateDays { get; set; } = 30;
    /// <summary>Addresses allocated to users are this prefix plus a number.</summary>
    public string AddressPrefix { get; set; } = "100.64.0.";
    public List<string> DnsServers { get; set; } = [];
    public List<string> DnsSearchDomains { get; set; } = [];
    /// <summary>The on-demand claims the controller asks the client to evaluate after sign-in.</summary>
    public JsonArray OnDemandClaims { get; set; } = [];
    /// <summary>The DNS suffix that marks a trusted network, where the client suspends (null = none).</summary>
    public string TrustedNetworkCheckDnsSuffix { get; set; }
    /// <summary>The PAC script URL the controller hands out (null = none).</summary>
    public string ProxyAutoConfigUrl { get; set; }
    public List<ProviderConfig> Providers { get; set; } = [];
    public List<UserConfig> Users { get; set; } = [];
    public List<SiteEntry> Sites { get; set; } = [];

    public static HostsConfig Load(string path) =>
        JsonSerializer.Deserialize<HostsConfig>(File.ReadAllText(path), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });

    public UserConfig User(string name) =>
        Users.Find(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase));

    public ProviderConfig Provider(string nameOrId) =>
        Providers.Find(p => string.Equals(p.Name, nameOrId, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p.Id, nameOrId, StringComparison.OrdinalIgnoreCase));
}

public class ProviderConfig
{
    public string Name { get; set; }
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>Credentials, Certificate, Saml, Oidc or Otp (an MFA provider the gateway names).</summary>
    public string Type { get; set; } = "Credentials";
    public string DisplayName { get; set; }
    /// <summary>The OIDC client id the identity provider stand-in expects.</summary>
    public string ClientId { get; set; } = "stand-in-client";
}

public class UserConfig
{
    public string Username { get; set; }
    public string Password { get; set; }
    /// <summary>Site names; null = every site.</summary>
    public List<string> Sites { get; set; }
    /// <summary>Set: the first sign-in of a device answers 412 OtpRequired until this OTP is given.</summary>
    public OtpConfig OnBoardingOtp { get; set; }
    /// <summary>The OTP the controller accepts for this user's MFA (otp/initialize, otp).</summary>
    public OtpConfig Otp { get; set; }
    /// <summary>Authorization answers the licence error.</summary>
    public bool LicenceExpired { get; set; }
    public string MessageOfTheDay { get; set; }
    public string PasswordWarning { get; set; }
    /// <summary>Requests the gateway sends to this user's client after its login.</summary>
    public List<GatewayRequest> GatewayRequests { get; set; } = [];
    /// <summary>Password of the user certificate (DIR/user-certificates/USER.p12) made when a Certificate provider exists.</summary>
    public string CertificatePassword { get; set; }
}

public class OtpConfig
{
    /// <summary>Secret (TOTP over the handed-out seed), RadiusChallenge, Push or Fido2.</summary>
    public string Type { get; set; } = "Secret";
    /// <summary>A code also accepted (and the one RadiusChallenge wants).</summary>
    public string Code { get; set; }
}

public class GatewayRequest
{
    public string Method { get; set; }
    public JsonNode Params { get; set; }
    public int DelayMilliseconds { get; set; }
}

public class SiteEntry
{
    public string Name { get; set; }
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public List<string> Routes { get; set; } = [];
    public List<string> ExcludedRoutes { get; set; } = [];
    public List<string> Gateways { get; set; } = [];
    public string Protocol { get; set; } = "tls";
    public bool EntitlementBasedRouting { get; set; }
}
