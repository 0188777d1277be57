using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The state machine of one profile's session, driven by ProcessAsync.
/// </summary>
public interface ISessionLogic : IDisposable
{
    Profile Profile { get; }

    /// <summary>
    /// When the session's controller was last found unreachable; MinValue while it is available.
    /// </summary>
    DateTimeOffset UnavailableAt { get; }

    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    IActionCenter ActionCenter { get; }
    ControllerDefinedClientSettings ClientSettings { get; }
    string HelpUrl { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>
    /// The inactivity timeout the controller set at sign-in; null when there is none.
    /// </summary>
    TimeSpan? InactivityTimeout { get; }

    /// <summary>
    /// How long the tunnels have carried no traffic, as the VPN driver last reported.
    /// </summary>
    TimeSpan NetworkIdleTime { get; }

    Task ProcessAsync(Time currentTime);
    Task SuspendAsync(bool preserveCredentials);
    void Resume();
    void Logout(bool removeCredentials, ErrorMessage errorMessage);

    /// <summary>
    /// True when the session's controller answers a connection attempt.
    /// </summary>
    Task<bool> IsReachableAsync(CancellationToken cancellationToken);

    bool IsLicenseExpiredErrorMessage();
    void ClearLoginErrorMessage();
    void ResetAllSitesDownTimeStamp();
    void PortalBannerShown();
    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    void AbortPendingUserActions(Type actionType);
    void LogExtraInfo(string systemTempDir);
}
