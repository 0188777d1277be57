using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// How insistently the UI draws attention to pending actions.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AttentionLevelSetting>))]
public enum AttentionLevelSetting
{
    Normal,
    High
}
