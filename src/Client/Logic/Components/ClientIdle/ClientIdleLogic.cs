using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Debug;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Signs a session out once its tunnels have been idle for the inactivity timeout the controller
/// set at sign-in. Suspended sessions and sessions without a timeout are left alone.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        foreach (var session in sessionLogics.ToList())
        {
            if (session.IsSuspended || !session.ConnectionStatus.IsConnected() || session.InactivityTimeout is not { } timeout)
            {
                continue;
            }

            if (session.NetworkIdleTime >= timeout)
            {
                Log.Info($"No network activity for {session.NetworkIdleTime} in {session.Profile.ToLogString()}" +
                         $" (timeout {timeout}). Signing out.");
                session.Logout(false, new ErrorMessage(DisplayMessages.InactivitySignOut));
            }
        }

        return Task.CompletedTask;
    }
}
