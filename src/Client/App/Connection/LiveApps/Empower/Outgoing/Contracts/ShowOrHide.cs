using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Whether the UI shows a part the controller may hide (Show when the controller says nothing).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShowOrHide>))]
public enum ShowOrHide
{
    Show,
    Hide
}
