using System;
using System.Threading.Tasks;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The session's tokens and their validity. Setting AuthenticationData or ClaimsToken raises
/// OnClaimsTokenUpdated; setting AuthorizationData raises OnEntitlementTokensUpdated.
/// </summary>
public interface ITokenProvider
{
    ClaimsToken ClaimsToken { get; set; }
    AuthenticationData AuthenticationData { get; set; }
    AuthorizationData AuthorizationData { get; set; }
    TokenValidity ClaimsTokenValidity { get; set; }
    TokenValidity EntitlementTokensValidity { get; set; }

    event Action<AuthenticationData> OnClaimsTokenUpdated;
    event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    /// <summary>
    /// A gateway found the claims token with this id invalid: marks it for a refresh. False when
    /// the id is not the current claims token's.
    /// </summary>
    bool RefreshClaimsToken(string tokenId);

    /// <summary>
    /// A gateway wants a new token for this id (the claims token or an entitlement token): marks
    /// it for an update. False when no current token has the id.
    /// </summary>
    bool UpdateTokenId(string tokenId);

    /// <summary>
    /// The entitlement token of the site with this name (SiteInfo.Name), or null.
    /// </summary>
    EntitlementToken GetEntitlementToken(string siteId);
}
