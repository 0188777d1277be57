namespace Shared.Client.Tokens;

/// <summary>
/// One site's entitlement token: the raw JWT (sent to the gateway) and its parsed payload.
/// </summary>
public class EntitlementToken
{
    public EntitlementToken(string raw, EntitlementTokenInfo tokenInfo, SiteInfo siteInfo)
    {
        Raw = raw;
        TokenInfo = tokenInfo;
        SiteInfo = siteInfo;
    }

    public string Raw { get; }

    public EntitlementTokenInfo TokenInfo { get; }

    public SiteInfo SiteInfo { get; }
}
