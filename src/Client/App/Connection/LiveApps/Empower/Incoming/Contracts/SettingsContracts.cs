/*
 * Holds the bodies of the settings calls. Each carries one value that its contract logic passes
 * straight to the matching StatusProvider setter, and an omitted field arrives as false, or as
 * null for the locale.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetAutoStartContract
{
    [JsonPropertyName("autoStart")] public bool AutoStart { get; set; }
}

public class SetAutoSamlContract
{
    [JsonPropertyName("autoSaml")] public bool AutoSaml { get; set; }
}

public class SetKeepCredentialsContract
{
    [JsonPropertyName("keepCredentials")] public bool KeepCredentials { get; set; }
}

public class SetPinCachingContract
{
    [JsonPropertyName("pinCaching")] public bool PinCaching { get; set; }
}

public class SetLocaleContract
{
    [JsonPropertyName("locale")] public string Locale { get; set; }
}
