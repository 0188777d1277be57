namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// State of a control channel client: Connected until its link is lost or it is disposed, then Closed for good.
    /// </summary>
    public enum Connection
    {
        Connected,
        Closed
    }
}
