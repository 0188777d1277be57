/*
 * Holds the claims token, the authentication data around it and the authorization data, and tracks
 * whether each is usable. The claims token and the authentication data are kept in step under one
 * lock, so setting either one replaces the other. Update events are raised only after the lock is
 * released. RefreshClaimsToken and UpdateTokenId change only the validity flags, after checking
 * the id against the tokens held.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds a session's tokens. A new claims token or new authorization data makes its validity
/// Valid before the update event is raised; null clears and still raises.
/// </summary>
public class TokenProvider : ITokenProvider
{
    /// <summary>
    /// Guards the token fields and the validity values set along with them; the getters and
    /// GetEntitlementToken read without it.
    /// </summary>
    private readonly object _lock = new();
    private ClaimsToken _claimsToken;
    private AuthenticationData _authenticationData;
    private AuthorizationData _authorizationData;

    public event Action<AuthenticationData> OnClaimsTokenUpdated;
    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    public TokenValidity ClaimsTokenValidity { get; set; }
    public TokenValidity EntitlementTokensValidity { get; set; }

    public ClaimsToken ClaimsToken
    {
        get => _claimsToken;
        set
        {
            lock (_lock)
            {
                _claimsToken = value;
                // A refreshed token keeps the other authentication settings by copying the
                // existing data; with no earlier data, a new one holds only the token, with empty
                // lists and zero, false or null settings.
                _authenticationData = value == null
                    ? null
                    : _authenticationData?.WithClaimsToken(value)
                      ?? new AuthenticationData(value, null, null, null, null, null, false, false, null, 0, false);
                if (value != null)
                {
                    ClaimsTokenValidity = TokenValidity.Valid;
                }
            }

            // Passes the authentication data rather than the token, so handlers get both.
            OnClaimsTokenUpdated?.Invoke(_authenticationData);
        }
    }

    public AuthenticationData AuthenticationData
    {
        get => _authenticationData;
        set
        {
            lock (_lock)
            {
                _authenticationData = value;
                _claimsToken = value?.ClaimsToken;
                if (value != null)
                {
                    ClaimsTokenValidity = TokenValidity.Valid;
                }
            }

            OnClaimsTokenUpdated?.Invoke(value);
        }
    }

    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            lock (_lock)
            {
                _authorizationData = value;
                if (value != null)
                {
                    EntitlementTokensValidity = TokenValidity.Valid;
                }
            }

            // Read once, so a handler removed after the null check cannot make it null. Each
            // handler is awaited in turn, so the setter returns only after all tasks finish, and
            // an exception stops the handlers after it.
            var handlers = OnEntitlementTokensUpdated;
            if (handlers == null)
            {
                return;
            }

            // The gateways only flag the update here; their tasks complete at once.
            foreach (var handler in handlers.GetInvocationList())
            {
                ((Func<AuthorizationData, Task>)handler)(value).GetAwaiter().GetResult();
            }
        }
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        lock (_lock)
        {
            if (_claimsToken == null || _claimsToken.Info.TokenId != tokenId)
            {
                Log.Debug($"Claims token '{tokenId}' is not the current one; no refresh.");
                return false;
            }

            Log.Info($"Claims token '{tokenId}' was rejected as invalid; it will be refreshed.");
            ClaimsTokenValidity = TokenValidity.Invalid;
            return true;
        }
    }

    public bool UpdateTokenId(string tokenId)
    {
        lock (_lock)
        {
            // Without this check a null id would match when no claims token is held, because
            // _claimsToken?.Info.TokenId is then null as well.
            if (tokenId == null)
            {
                return false;
            }

            // A claims token match means Expired (authenticate again). An entitlement match sets
            // to Invalid the one flag that all entitlement tokens share.
            if (_claimsToken?.Info.TokenId == tokenId)
            {
                Log.Info($"Claims token '{tokenId}' needs renewal.");
                ClaimsTokenValidity = TokenValidity.Expired;
                return true;
            }

            if (_authorizationData?.Tokens.Exists(token => token.TokenInfo.TokenId == tokenId) == true)
            {
                Log.Info($"Entitlement token '{tokenId}' needs renewal.");
                EntitlementTokensValidity = TokenValidity.Invalid;
                return true;
            }

            Log.Debug($"Token '{tokenId}' is not a current token; no update.");
            return false;
        }
    }

    public EntitlementToken GetEntitlementToken(string siteId)
    {
        return _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
    }
}
