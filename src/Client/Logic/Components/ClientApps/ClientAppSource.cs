using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// A session's app store: keeps the apps each gateway announced (app-update) and hands a fresh
/// AppShortcutStore to OnAppShortcutsUpdated whenever they change. As the ActionCenter's
/// shortcut handler it opens web shortcuts through the UI.
/// </summary>
public class ClientAppSource : IShortcutHandler
{
    private readonly Dictionary<string, Dictionary<string, AppContract>> _appsByGateway = new();

    public event WeblinkActivatedDelegate WeblinkActivated;
    public event Action<AppShortcutStore> OnAppShortcutsUpdated;

    public void UpdateApps(string gatewayName, AppsContract apps)
    {
        AppShortcutStore store;
        lock (_appsByGateway)
        {
            _appsByGateway[gatewayName] = apps?.Apps ?? new Dictionary<string, AppContract>();
            store = new AppShortcutStore(_appsByGateway.Values.SelectMany(gatewayApps => gatewayApps));
        }

        Log.Info($"Gateway '{gatewayName}' announced {apps?.Apps?.Count ?? 0} app(s).");
        OnAppShortcutsUpdated?.Invoke(store);
    }

    /// <summary>
    /// Forgets every gateway's apps (sign-out).
    /// </summary>
    public void Clear()
    {
        lock (_appsByGateway)
        {
            _appsByGateway.Clear();
        }

        OnAppShortcutsUpdated?.Invoke(new AppShortcutStore());
    }

    /// <summary>
    /// Web links (http, https) are passed to the UI to open; other schemes cannot be opened here.
    /// </summary>
    public bool HandleUrl(string uri)
    {
        if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
            (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp))
        {
            WeblinkActivated?.Invoke(parsed.ToString());
            return true;
        }

        Log.Warn($"App shortcut '{uri}' cannot be opened on this client.");
        return false;
    }
}
