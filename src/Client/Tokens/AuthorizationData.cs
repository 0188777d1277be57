using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The parsed authorization response: one entitlement token per site and the settings that come
/// with them (TokenParser.ParseAuthorizationData).
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; init; } = new();
    public List<SiteEntitlement> SiteEntitlements { get; init; } = new();
    public List<object> RingfenceRules { get; init; } = new();
    public string ProxyAutoConfigUrl { get; init; }
    public bool ProxyAutoConfigPersist { get; init; }
    public string TrustedNetworkCheckDnsSuffix { get; init; }
    public ClientSettingsContract ClientSettings { get; init; }
    public ProfileSettingsContract ProfileSettings { get; init; }
    public string HelpUrl { get; init; }
    public string MessageOfTheDay { get; init; }

    /// <summary>
    /// A claims token the controller issued with the authorization, or null.
    /// </summary>
    public ClaimsToken ClaimsToken { get; init; }
}
