/*
 * Builds the model objects sent to the UI. Each static From copies data from a Profile, from
 * AppSettings or from the StatusProvider's current session details into flat properties named for
 * JSON, with plain strings. When parts of the session are missing, such as no token provider yet,
 * the result is an empty list or null fields rather than an exception.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class ProfileModel
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("controller")] public string Controller { get; set; }
    [JsonPropertyName("identityProvider")] public string IdentityProvider { get; set; }
    [JsonPropertyName("group")] public string Group { get; set; }

    /// <summary>
    /// ControllerUrl and Grouping may be null, which gives a null Controller or Group; Controller
    /// keeps only the host of the controller URL, not its scheme or path.
    /// </summary>
    public static ProfileModel From(Profile profile)
    {
        return new ProfileModel
        {
            Id = profile.ExtractedId,
            Name = profile.Name,
            Controller = profile.ControllerUrl?.Host,
            IdentityProvider = profile.IdentityProviderName,
            Group = profile.Grouping?.Name
        };
    }
}

/// <summary>
/// A site of the current session: every site the session is entitled to, with the driver's status
/// ("disconnected", "connecting", "connected"); what the driver still reports after sign-out is not listed.
/// </summary>
public class SiteModel
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; }
    [JsonPropertyName("gateway")] public string Gateway { get; set; }
    [JsonPropertyName("ip")] public string Ip { get; set; }
    [JsonPropertyName("vpnErrorCode")] public string VpnErrorCode { get; set; }

    public static List<SiteModel> From(StatusProvider statusProvider)
    {
        var details = statusProvider.SessionDetailsHandler.SessionDetails;
        // With no status provider or no site list the dictionary is empty, so every site below
        // falls back to disconnected.
        var statuses = details.SiteStatusProvider?.Sites?.Statuses ?? new Dictionary<string, SiteStatus>();
        // Names come from the token's site entitlements, followed by those in the site
        // configuration; empty names are dropped, and Distinct keeps the first occurrence, so
        // entitlements A, B and config B, C give A, B, C. Statuses whose name appears in neither
        // source are never read.
        var names = (details.TokenProvider?.AuthorizationData?.SiteEntitlements.Select(s => s.SiteName) ?? [])
            .Concat(details.SiteStatusProvider?.SiteConfig?.Sites.Select(s => s.Name) ?? [])
            .Where(name => !string.IsNullOrEmpty(name))
            .Distinct();

        return names.Select(name =>
        {
            // TryGetValue leaves status null for a name with no reported status. Status then
            // becomes Disconnected, and Gateway, Ip and VpnErrorCode are null; the last one is
            // null because ?. skips the ToString call.
            statuses.TryGetValue(name, out var status);
            return new SiteModel
            {
                Name = name,
                Status = status?.Status ?? SiteStatus.Disconnected,
                Gateway = status?.GatewayId,
                Ip = status?.Ip,
                VpnErrorCode = status?.VpnErrorCode.ToString()
            };
        }).ToList();
    }
}

public class EntitlementModel
{
    [JsonPropertyName("site")] public string Site { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("host")] public string Host { get; set; }

    /// <summary>
    /// Flattens the per-site entitlement lists into one list, tagging each entry with its site's
    /// name, so site S with entitlements x and y gives two models with Site S. Without a token
    /// provider or authorization data the list is empty.
    /// </summary>
    public static List<EntitlementModel> From(StatusProvider statusProvider)
    {
        var siteEntitlements = statusProvider.SessionDetailsHandler.SessionDetails.TokenProvider?.AuthorizationData?.SiteEntitlements ?? [];
        return siteEntitlements
            .SelectMany(site => site.Entitlements.Select(e => new EntitlementModel { Site = site.SiteName, Name = e.Name, Host = e.Host }))
            .ToList();
    }
}

/// <summary>
/// The answer to getEntitlements.
/// </summary>
public class EntitlementsContract
{
    [JsonPropertyName("entitlements")] public List<EntitlementModel> Entitlements { get; set; }
    [JsonPropertyName("appShortcuts")] public Dictionary<string, AppContract> AppShortcuts { get; set; }
}

/// <summary>
/// The user's client settings.
/// </summary>
public class AppSettingsModel
{
    [JsonPropertyName("autoStart")] public bool AutoStart { get; set; }
    [JsonPropertyName("autoSaml")] public bool AutoSaml { get; set; }
    [JsonPropertyName("keepCredentials")] public bool KeepCredentials { get; set; }
    [JsonPropertyName("pinCaching")] public bool PinCaching { get; set; }
    [JsonPropertyName("noIntroMessage")] public bool NoIntroMessage { get; set; }
    [JsonPropertyName("clientType")] public string ClientType { get; set; }
    [JsonPropertyName("isMultiUser")] public bool IsMultiUser { get; set; }

    /// <summary>
    /// ClientType is sent as the enum member's name through ToString; the other settings are copied
    /// unchanged.
    /// </summary>
    public static AppSettingsModel From(AppSettings settings)
    {
        return new AppSettingsModel
        {
            AutoStart = settings.AutoStart,
            AutoSaml = settings.AutoSaml,
            KeepCredentials = settings.KeepCredentials,
            PinCaching = settings.PinCaching,
            NoIntroMessage = settings.NoIntroMessage,
            ClientType = settings.ClientType.ToString(),
            IsMultiUser = settings.IsMultiUser
        };
    }
}

/// <summary>
/// The answer to validateUrl: whether the profile URL is valid, else why not.
/// </summary>
public class UrlValidationContract
{
    [JsonPropertyName("valid")] public bool Valid { get; set; }
    /// <summary>
    /// This is null when the URL is valid; otherwise ValidateUrlContractLogic fills it from the
    /// error's Message.
    /// </summary>
    [JsonPropertyName("errorMessage")] public string ErrorMessage { get; set; }
}
