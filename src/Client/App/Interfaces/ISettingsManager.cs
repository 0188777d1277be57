/*
 * Declares the client's settings with their JSON names, with default members so implementations
 * supply only what they support; most defaults read false or null and discard writes. It also
 * handles managed app config, a JSON object of string keys and values. ProcessManagedAppConfig
 * applies the reserved ag_ keys and stores the raw text, and ManagedAppConfigDeviceClaims turns
 * every other key into a device claim. Confirmed messages of the day are kept in
 * ConfirmedMessageOfTheDay as a JSON dictionary from collective to message text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    /// <summary>
    /// Keys beginning with ag_ are reserved for settings and are left out of device claims.
    /// </summary>
    public static string ManagedAppConfigMainKey = "ag_config";
    public static string ManagedAppConfigControllerUrl = "ag_url";

    [JsonPropertyName("IsWeb")] public bool IsWeb => false;
    [JsonPropertyName("IsService")] public bool IsService => false;
    [JsonPropertyName("DefaultRememberMe")] public bool DefaultRememberMe => false;
    [JsonPropertyName("TimeoutSettings")] public TimeoutSettings TimeoutSettings { get; }
    [JsonPropertyName("ControllerUrl")] public System.Uri ControllerUrl { get; set; }
    /// <summary>
    /// The default discards writes, so profile links set by ProcessManagedAppConfig are kept only
    /// by implementations that override this.
    /// </summary>
    [JsonPropertyName("DefaultProfiles")] public List<string> DefaultProfiles { get => null; set { } }
    public static string ManagedAppConfigUseSafariForAuthentication = "ag_use_safari_for_external_authentication";
    public bool UseSafariForAuthentication { get => false; set { } }
    [JsonPropertyName("KeepCredentials")] public bool KeepCredentials { get => false; set { } }
    [JsonPropertyName("PinCaching")] public bool PinCaching { get => false; set {} }
    public bool AreScriptsDisabled => false;
    [JsonPropertyName("ScriptsPath")] public string ScriptsPath { get; }
    public string PreferredAuthenticationCertificateName => null;

    [JsonPropertyName("AutoStart")] public bool AutoStart { get; set; }
    [JsonPropertyName("AutoSaml")] public bool AutoSaml { get; set; }
    [JsonPropertyName("HasPendingVersionUpdate")] public bool HasPendingVersionUpdate { get; set; }
    [JsonPropertyName("HasUserApproval")] public bool HasUserApproval { get; set; }
    [JsonPropertyName("ManagedAppConfig")] public string ManagedAppConfig { get => null; set { } }
    [JsonPropertyName("UiControllerSettings")] public UiControllerSettingsContract UiControllerSettings { get => null; set { } }
    [JsonPropertyName("Profile")] public string Profile { get; set; }
    public bool NoIntroMessage { get => false; set { } }
    public bool ProtectionProfileMode => false;
    public string ConfirmedMessageOfTheDay { get => null; set { } }

    public void Wipe();

    /// <summary>
    /// Returns an empty dictionary when no config is stored or parsing throws FormatException. For
    /// example, {"ag_url":"x","site":"A"} yields only site: A.
    /// </summary>
    public Dictionary<string, object> ManagedAppConfigDeviceClaims()
    {
        var deviceClaims = new Dictionary<string, object>();
        var json = ManagedAppConfig;
        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                Dictionary<string, string> appConfig = Serializer.ToObject<Dictionary<string, string>>(json);
                foreach (var key in appConfig.Keys)
                {
                    if (key.StartsWith("ag_", System.StringComparison.InvariantCulture))
                    {
                        continue;
                    }
                    deviceClaims.Add(key, appConfig[key]);
                }
            }
            catch (System.FormatException e)
            {
                Log.Error($"Error while loading managed app config: {e}");
            }
        }

        return deviceClaims;
    }

    public void ProcessManagedAppConfig(string provisionedConfig, bool enforced = false)
    {
        try
        {
            if (string.IsNullOrEmpty(provisionedConfig))
            {
                Log.Info("No managed app config found.");
                return;
            }

            Log.Info("Found managed app config.");
            // Unchanged text is skipped unless enforced, so the same config is not applied twice.
            if (!enforced && provisionedConfig == ManagedAppConfig)
            {
                return;
            }

            Dictionary<string, string> appConfig = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
            Log.Info("App config keys: " + string.Join(", ", appConfig.Keys));

            // Only a value equal to true, in any letter case, turns the option on; a missing key
            // or any other value turns it off.
            UseSafariForAuthentication = appConfig.TryGetValue(ManagedAppConfigUseSafariForAuthentication, out var safariValue) && !string.IsNullOrEmpty(safariValue) && safariValue.Equals("true", System.StringComparison.OrdinalIgnoreCase);

            if (appConfig.TryGetValue(ManagedAppConfigControllerUrl, out var urlValue) && !string.IsNullOrEmpty(urlValue))
            {
                // Links are split on semicolons and empty entries are kept, so "a;;b" gives three
                // entries. If the key is absent, the existing DefaultProfiles stay as they are.
                DefaultProfiles = urlValue.Split(";").ToList();
                Log.Info("Found managed profile links: " + string.Join(", ", DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink)));
            }
            // ControllerUrl is cleared whenever new config is applied, whether or not a URL key
            // was present.
            ControllerUrl = null;
            // The text is stored only after everything above has succeeded. Config that throws is
            // therefore never recorded, and the next call compares unequal and tries it again.
            ManagedAppConfig = provisionedConfig;
        }
        catch (System.Exception e)
        {
            Log.Error($"Invalid managed app config: {e}");
        }
    }

    /// <summary>
    /// Returns currentJson with key set to value, starting from an empty dictionary when
    /// currentJson is null or parses to null. For example, {"A":"1"} with key B and value 2 gives
    /// {"A":"1","B":"2"}.
    /// </summary>
    public string AddOrUpdateSetting(string currentJson, string key, string value)
    {
        var dictionary = (currentJson != null ? Serializer.ToObject<Dictionary<string, string>>(currentJson) : null) ?? new Dictionary<string, string>();

        if (dictionary.ContainsKey(key))
        {
            dictionary[key] = value;
        }
        else
        {
            dictionary.TryAdd(key, value);
        }

        return Serializer.ToJson(dictionary);
    }

    /*
     * Support checking per collective wether Message of the day is confirmed or not
     * so we can avoid popping it up on every application restart
     */

    public void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message)
    {
        var cachedMessages = ConfirmedMessageOfTheDay;

        ConfirmedMessageOfTheDay = AddOrUpdateSetting(cachedMessages, collective, message);
    }

    public bool IsConfirmedMessageOfTheDay(string collective, string message)
    {
        var cachedMessages = ConfirmedMessageOfTheDay;
        // A message counts as confirmed only when it exactly matches the text stored for that
        // collective. A different message for the same collective is reported as unconfirmed.
        var result = Serializer.ToObject<Dictionary<string, string>>(cachedMessages);

        return result != null && result.TryGetValue(collective, out var confirmedMessage) && message == confirmedMessage;
    }

    [JsonPropertyName("ProfilesControlledByAdminCollectives")]
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }
}
