using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// A pending request for user input held by the ActionCenter. Type names the kind of action for the UI.
/// </summary>
public interface IAction
{
    string Type { get; }
    List<string> GroupIds { get; }
    void WaitForUserInput();
    void Finish();
}
