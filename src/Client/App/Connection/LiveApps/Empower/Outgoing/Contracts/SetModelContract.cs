using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The whole state the UI draws, sent as setModel on every state change.
/// </summary>
public class SetModelContract
{
    /// <summary>
    /// A ConnectionStatus name: Idle, Connecting, Connected, SessionExpiring, SessionExpired, Disconnecting, Disconnected.
    /// </summary>
    [JsonPropertyName("connectionStatus")] public string ConnectionStatus { get; set; }
    [JsonPropertyName("suspended")] public bool Suspended { get; set; }

    [JsonPropertyName("profiles")] public List<ProfileModel> Profiles { get; set; }
    [JsonPropertyName("selectedProfile")] public string SelectedProfile { get; set; }
    [JsonPropertyName("profileSelectionOngoing")] public bool ProfileSelectionOngoing { get; set; }

    /// <summary>
    /// The last profile switch: "Switching" or "Done" (null before any), and when.
    /// </summary>
    [JsonPropertyName("profileSwitching")] public string ProfileSwitching { get; set; }
    [JsonPropertyName("profileSwitchingTime")] public DateTimeOffset? ProfileSwitchingTime { get; set; }

    /// <summary>
    /// Each pending action as an object with its "type" and its fields (secrets left out).
    /// </summary>
    [JsonPropertyName("pendingActions")] public List<JsonElement> PendingActions { get; set; }

    [JsonPropertyName("sites")] public List<SiteModel> Sites { get; set; }
    [JsonPropertyName("entitlements")] public List<EntitlementModel> Entitlements { get; set; }
    [JsonPropertyName("appShortcuts")] public Dictionary<string, AppContract> AppShortcuts { get; set; }

    [JsonPropertyName("settings")] public AppSettingsModel Settings { get; set; }
    [JsonPropertyName("hasUserApproval")] public bool HasUserApproval { get; set; }
    [JsonPropertyName("controllerSettings")] public UiControllerSettingsContract ControllerSettings { get; set; }
    [JsonPropertyName("helpUrl")] public string HelpUrl { get; set; }
    [JsonPropertyName("portalBannerShown")] public bool PortalBannerShown { get; set; }

    /// <summary>
    /// The current session's set-up, sign-in or logout error.
    /// </summary>
    [JsonPropertyName("errorMessage")] public string ErrorMessage { get; set; }

    /// <summary>
    /// The last profile error (bad profile URL, unknown profile).
    /// </summary>
    [JsonPropertyName("profileErrorMessage")] public string ProfileErrorMessage { get; set; }
}
