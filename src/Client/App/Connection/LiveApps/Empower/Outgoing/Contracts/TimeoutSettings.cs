using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Timeouts of the client (ISettingsManager.TimeoutSettings).
/// </summary>
public class TimeoutSettings
{
    /// <summary>
    /// Seconds a controller request may take (the connection timeout the session gives ControllerApi).
    /// </summary>
    [JsonPropertyName("controllerConnectionTimeout")] public int ControllerConnectionTimeout { get; set; } = 30;
}
