using System;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// One profile: a controller, the fingerprint of its CA and the identity provider to sign in with,
/// as given by a profile URL (see Setup.ParseProfileUrl).
/// </summary>
public class Profile
{
    public Profile(string url, string extractedId, Uri controllerUrl, string caFingerprint, string identityProviderName,
        string name, ProfileGrouping grouping)
    {
        Url = url;
        ExtractedId = extractedId;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProviderName = identityProviderName;
        Name = name;
        Grouping = grouping;
    }

    /// <summary>
    /// The profile URL the profile was added with.
    /// </summary>
    public string Url { get; }

    public string ExtractedId { get; }
    public Uri ControllerUrl { get; }

    /// <summary>
    /// Lower-case SHA-256 fingerprint of the controller CA; changes when the CA is rotated.
    /// </summary>
    public string CaFingerprint { get; set; }

    public string IdentityProviderName { get; }
    public string Name { get; }
    public ProfileGrouping Grouping { get; }

    /// <summary>
    /// The collective (CA fingerprint) whose profile configuration added this profile; null for
    /// profiles added by the user.
    /// </summary>
    public string ConfiguredBy { get; set; }

    /// <summary>
    /// The identity provider the controller named for IdentityProviderName; null until the
    /// session has set up the controller.
    /// </summary>
    public IdentityProvider IdentityProvider { get; set; }
}
