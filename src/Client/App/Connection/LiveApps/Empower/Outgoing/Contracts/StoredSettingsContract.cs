using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The client's stored settings as one blob the UI keeps and gives back with ready (storedSettingsBlob),
/// with the controller-defined settings in force.
/// </summary>
public class StoredSettingsContract
{
    [JsonPropertyName("storedSettingsBlob")] public string StoredSettingsBlob { get; set; }
    [JsonPropertyName("controllerSettings")] public UiControllerSettingsContract ControllerSettings { get; set; }
}
