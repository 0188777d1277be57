namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// ControllerLogic asks for the selected profile to be set up again (its controller or CA
    /// changed under it).
    /// </summary>
    public delegate void RefreshSelectedProfileDelegate();
}
