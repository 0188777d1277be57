using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

/// <summary>
/// Opens app shortcuts for the ActionCenter.
/// </summary>
public interface IShortcutHandler
{
    /// <summary>
    /// Raised with a link the UI should open.
    /// </summary>
    event WeblinkActivatedDelegate WeblinkActivated;

    /// <summary>
    /// Returns whether the shortcut could be opened.
    /// </summary>
    bool HandleUrl(string uri);
}
