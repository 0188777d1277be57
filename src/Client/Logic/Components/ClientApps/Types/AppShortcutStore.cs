using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts the gateways of a session announced, by app id.
/// </summary>
public class AppShortcutStore
{
    private readonly Dictionary<string, AppContract> _apps = new();

    public AppShortcutStore()
    {
    }

    public AppShortcutStore(IEnumerable<KeyValuePair<string, AppContract>> apps)
    {
        foreach (var (id, app) in apps)
        {
            _apps[id] = app;
        }
    }

    /// <summary>
    /// A copy of the shortcuts, by app id.
    /// </summary>
    public Dictionary<string, AppContract> Apps
    {
        get
        {
            lock (_apps)
            {
                return new Dictionary<string, AppContract>(_apps);
            }
        }
    }

    public void Clear()
    {
        lock (_apps)
        {
            _apps.Clear();
        }
    }
}
