using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An action the UI finds by its id (respond*, activate/deactivate, app cancelled).
/// </summary>
public interface IUserAction : IAction
{
    string Id { get; }
    bool Dismissable { get; }
    bool NotSupported { get; }
    void Activate();
    void Deactivate();
}
