using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A user setting the controller may force on or off (UserDefined when the controller leaves it to the user).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Toggle>))]
public enum Toggle
{
    UserDefined,
    On,
    Off
}
