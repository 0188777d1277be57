namespace Shared.Client.Logic.Components.Gateway.Types
{
    /// <summary>
    /// Outcome of one GatewayLogic step: Continue means a request is still pending, Aborted that there was
    /// nothing to send.
    /// </summary>
    public enum ProcessResult
    {
        Success,
        Failed,
        Continue,
        Aborted
    }
}
