/*
 * Profile call bodies: the id in SetProfileContract serves both switching and removal, and the URL
 * in UrlContract serves both validation and adding.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetProfileContract
{
    [JsonPropertyName("profile")] public string Profile { get; set; }
}

public class UrlContract
{
    [JsonPropertyName("url")] public string Url { get; set; }
    [JsonPropertyName("autoLogin")] public bool AutoLogin { get; set; }
}
