/*
 * Holds the client UI settings defined by the controller. Each setting is a ShowOrHide, Toggle or
 * attention-level value covering entitlements, start-up, sign-in, quitting, signing out,
 * suspending and onboarding. ToString renders every property as name: value pairs.
 */
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App;

public class ControllerDefinedClientSettings
{
    public ShowOrHide ListEntitlements { get; init; }
    public AttentionLevelSetting AttentionLevel { get; init; }
    public Toggle AutoStart { get; init; }
    public ShowOrHide ShowAddAndRemoveProfiles { get; init; }
    public Toggle SamlAutoSignIn { get; init; }
    public Toggle KeepMeSignedIn { get; init; }
    public ShowOrHide Quit { get; init; }
    public ShowOrHide SignOut { get; init; }
    public ShowOrHide SuspendAndResume { get; init; }
    /// <summary>
    /// Unlike the other properties, which are init-only, this one can be changed after
    /// construction.
    /// </summary>
    public ShowOrHide NewUserOnboarding { get; set; }

    public override string ToString()
    {
        return $"{nameof(ListEntitlements)}: {ListEntitlements}, {nameof(AttentionLevel)}: {AttentionLevel}, {nameof(AutoStart)}: {AutoStart}, {nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, {nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, {nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, {nameof(Quit)}: {Quit}, {nameof(SignOut)}: {SignOut}, {nameof(SuspendAndResume)}: {SuspendAndResume}, {nameof(NewUserOnboarding)}: {NewUserOnboarding}";
    }
}
