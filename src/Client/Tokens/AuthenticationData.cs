/*
 * Bundles the claims token with the settings returned by the same authentication. Every list
 * property is non-null, and every property except ClaimsToken is read-only after construction.
 * WithClaimsToken is the only way to change the token, and it leaves the original object
 * untouched.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What a successful authentication at the controller gives: the claims token and the settings
/// that come with it.
/// </summary>
public class AuthenticationData
{
    public AuthenticationData(ClaimsToken claimsToken,
        List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        string onBoardingCookie,
        List<string> dnsServers,
        List<string> dnsSearchDomains,
        bool blockLocalDnsRequests,
        bool enforceWindowsNetworkProfileAsDomain,
        PasswordWarningContract passwordWarning,
        int inactivityTimeoutMinutes,
        bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        // A null list becomes an empty one. TokenProvider passes nulls here when it has only a
        // claims token.
        OnDemandClaims = onDemandClaims ?? new List<OnDemandClaimContract>();
        DeviceScriptChecksums = deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>();
        OnBoardingCookie = onBoardingCookie;
        DnsServers = dnsServers ?? new List<string>();
        DnsSearchDomains = dnsSearchDomains ?? new List<string>();
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
        // OnBoardingCookie and PasswordWarning are not defaulted and may stay null.
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }

    /// <summary>
    /// The setter is private so that WithClaimsToken can set the token on its copy.
    /// </summary>
    public ClaimsToken ClaimsToken { get; private set; }
    public List<OnDemandClaimContract> OnDemandClaims { get; }
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }
    public string OnBoardingCookie { get; }
    public List<string> DnsServers { get; }
    public List<string> DnsSearchDomains { get; }
    public bool BlockLocalDnsRequests { get; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; }
    public PasswordWarningContract PasswordWarning { get; }
    public int InactivityTimeoutMinutes { get; }
    public bool NetworkInactivityTimeoutEnabled { get; }

    /// <summary>
    /// The same data with a refreshed or renewed claims token.
    /// </summary>
    internal AuthenticationData WithClaimsToken(ClaimsToken claimsToken)
    {
        // MemberwiseClone makes a shallow copy, so the copy and the original share the same list
        // instances, and changing a list through one changes it in both.
        var copy = (AuthenticationData)MemberwiseClone();
        copy.ClaimsToken = claimsToken;
        return copy;
    }
}
