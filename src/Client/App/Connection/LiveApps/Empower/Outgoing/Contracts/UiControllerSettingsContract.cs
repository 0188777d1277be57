/*
 * Copies the controller-defined client settings into a JSON contract whose keys are fixed by the
 * attributes here. ShowOrHide and Toggle are written as their member names through the converters
 * on those enums. From is the only way the shown code fills it, so a new setting needs a property
 * here and a line in From.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The controller-defined client settings as the UI gets them (in setModel and storedSettings, and kept in
/// ISettingsManager.UiControllerSettings).
/// </summary>
public class UiControllerSettingsContract
{
    /// <summary>
    /// A contract made with new and never filled holds each enum's first member for the ShowOrHide
    /// and Toggle properties: Show, or UserDefined.
    /// </summary>
    [JsonPropertyName("listEntitlements")] public ShowOrHide ListEntitlements { get; set; }
    [JsonPropertyName("attentionLevel")] public AttentionLevelSetting AttentionLevel { get; set; }
    [JsonPropertyName("autoStart")] public Toggle AutoStart { get; set; }
    [JsonPropertyName("showAddAndRemoveProfiles")] public ShowOrHide ShowAddAndRemoveProfiles { get; set; }
    [JsonPropertyName("samlAutoSignIn")] public Toggle SamlAutoSignIn { get; set; }
    [JsonPropertyName("keepMeSignedIn")] public Toggle KeepMeSignedIn { get; set; }
    [JsonPropertyName("quit")] public ShowOrHide Quit { get; set; }
    [JsonPropertyName("signOut")] public ShowOrHide SignOut { get; set; }
    [JsonPropertyName("suspendAndResume")] public ShowOrHide SuspendAndResume { get; set; }
    [JsonPropertyName("newUserOnboarding")] public ShowOrHide NewUserOnboarding { get; set; }

    /// <summary>
    /// Reads every property of settings, so settings must not be null. Values are copied as they
    /// are, with no defaults applied, so a Toggle.UserDefined from the controller reaches the UI
    /// unchanged.
    /// </summary>
    public static UiControllerSettingsContract From(ControllerDefinedClientSettings settings)
    {
        return new UiControllerSettingsContract
        {
            ListEntitlements = settings.ListEntitlements,
            AttentionLevel = settings.AttentionLevel,
            AutoStart = settings.AutoStart,
            ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles,
            SamlAutoSignIn = settings.SamlAutoSignIn,
            KeepMeSignedIn = settings.KeepMeSignedIn,
            Quit = settings.Quit,
            SignOut = settings.SignOut,
            SuspendAndResume = settings.SuspendAndResume,
            NewUserOnboarding = settings.NewUserOnboarding
        };
    }
}
