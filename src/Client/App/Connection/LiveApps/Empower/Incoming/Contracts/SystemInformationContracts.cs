/*
 * SetSystemInformationContractLogic hands these fields to StatusProvider.SetSystemInformation, and
 * it also passes the browser version on its own.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetSystemInformationContract
{
    [JsonPropertyName("locale")] public string Locale { get; set; }
    [JsonPropertyName("os")] public string Os { get; set; }
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; }
    /// <summary>
    /// This is null when the JSON omits browser; the caller reads Version through ?., so the
    /// version argument is then null instead of throwing.
    /// </summary>
    [JsonPropertyName("browser")] public BrowserInformation Browser { get; set; }
    [JsonPropertyName("host")] public string Host { get; set; }
}

/// <summary>
/// What a web UI reports about its browser (the browser parameter of systemInformation).
/// </summary>
public class BrowserInformation
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; }
    [JsonPropertyName("engine")] public string Engine { get; set; }
    [JsonPropertyName("timeZone")] public string TimeZone { get; set; }
    [JsonPropertyName("deviceType")] public string DeviceType { get; set; }
    [JsonPropertyName("cpuArch")] public string CpuArch { get; set; }
    [JsonPropertyName("isJavaEnabled")] public bool IsJavaEnabled { get; set; }
    /// <summary>
    /// Numeric and flag fields fall back to 0 and false when omitted, so a 0 here may only mean
    /// that the field was absent.
    /// </summary>
    [JsonPropertyName("screenWidth")] public int ScreenWidth { get; set; }
    [JsonPropertyName("screenHeight")] public int ScreenHeight { get; set; }
    [JsonPropertyName("plugins")] public string[] Plugins { get; set; }
}
