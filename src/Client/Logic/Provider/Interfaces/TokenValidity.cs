namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Valid: usable. Invalid: rejected, to be refreshed or fetched again. Expired: to be renewed by
/// authenticating again (claims token) or authorizing again (entitlement tokens).
/// </summary>
public enum TokenValidity
{
    Valid,
    Invalid,
    Expired
}
