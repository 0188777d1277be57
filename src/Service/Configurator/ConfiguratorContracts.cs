using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator;

/// <summary>
/// One configurator command, one JSON line on the service socket: "set-profile-url" (url),
/// "set-credentials" (username, password), "set-certificate" (path, password), "status".
/// </summary>
public class ConfiguratorCommand
{
    [JsonPropertyName("command")] public string Command { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; }
    [JsonPropertyName("username")] public string Username { get; set; }
    [JsonPropertyName("password")] public string Password { get; set; }
    [JsonPropertyName("path")] public string Path { get; set; }
}

/// <summary>
/// The one JSON line answering a command: ok, or the error; with what the command set or, for status, the
/// service's state.
/// </summary>
public class ConfiguratorReply
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }

    [JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Error { get; set; }

    [JsonPropertyName("profile"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Profile { get; set; }

    [JsonPropertyName("certificate"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Certificate { get; set; }

    [JsonPropertyName("connectionStatus"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ConnectionStatus { get; set; }

    [JsonPropertyName("suspended"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Suspended { get; set; }

    [JsonPropertyName("pendingActions"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string> PendingActions { get; set; }

    [JsonPropertyName("errorMessage"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ErrorMessage { get; set; }

    public static ConfiguratorReply Failed(string error) => new() { Ok = false, Error = error };
}
