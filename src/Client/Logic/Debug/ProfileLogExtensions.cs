using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Debug;

public static class ProfileLogExtensions
{
    /// <summary>
    /// Names the profile for the log without its URL query (which holds the fingerprint).
    /// </summary>
    public static string ToLogString(this Profile profile)
    {
        if (profile == null)
        {
            return "[NO PROFILE]";
        }

        var group = profile.Grouping == null ? "" : $", group '{profile.Grouping.Name}' weight {profile.Grouping.Weight}";
        return $"profile '{profile.Name}' ({profile.ExtractedId}, {profile.ControllerUrl?.Host}, provider '{profile.IdentityProviderName}'{group})";
    }
}
