/*
 * Holds the client settings block of a controller response. Every flag is nullable, so the three
 * states true, false and absent all survive deserialization.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Client settings the controller dictates; null = not dictated.
    /// </summary>
    public class ClientSettingsContract
    {
        [JsonPropertyName("keepMeSignedIn")]
        public bool? KeepMeSignedIn { get; set; }

        [JsonPropertyName("listEntitlements")]
        public bool? ListEntitlements { get; set; }

        [JsonPropertyName("autoStart")]
        public bool? AutoStart { get; set; }

        [JsonPropertyName("showAddAndRemoveProfiles")]
        public bool? ShowAddAndRemoveProfiles { get; set; }

        [JsonPropertyName("samlAutoSignIn")]
        public bool? SamlAutoSignIn { get; set; }

        [JsonPropertyName("quit")]
        public bool? Quit { get; set; }

        [JsonPropertyName("signOut")]
        public bool? SignOut { get; set; }

        [JsonPropertyName("suspendAndResume")]
        public bool? SuspendAndResume { get; set; }

        [JsonPropertyName("newUserOnboarding")]
        public bool? NewUserOnboarding { get; set; }

        /// <summary>
        /// The only non-bool setting, kept as a raw string; its value is not checked here.
        /// </summary>
        [JsonPropertyName("attentionLevel")]
        public string AttentionLevel { get; set; }

        /// <summary>
        /// Log-friendly dump of every field. Null flags print as empty text, for example
        /// "KeepMeSignedIn: , ListEntitlements: True".
        /// </summary>
        public override string ToString() =>
            $"KeepMeSignedIn: {KeepMeSignedIn}, ListEntitlements: {ListEntitlements}, AutoStart: {AutoStart}, " +
            $"ShowAddAndRemoveProfiles: {ShowAddAndRemoveProfiles}, SamlAutoSignIn: {SamlAutoSignIn}, Quit: {Quit}, " +
            $"SignOut: {SignOut}, SuspendAndResume: {SuspendAndResume}, NewUserOnboarding: {NewUserOnboarding}, " +
            $"AttentionLevel: {AttentionLevel}";
    }
}
