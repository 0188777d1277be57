using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What a session shows the UI beside its actions: whether the portal banner was shown, the last
/// set-up or sign-in error, and the session's sites and tokens (null without a session).
/// </summary>
public class SessionDetails
{
    public bool PortalBannerShown { get; set; }
    public ErrorMessage ErrorMessage { get; set; }
    public ISiteStatusProvider SiteStatusProvider { get; set; }
    public ITokenProvider TokenProvider { get; set; }
}
