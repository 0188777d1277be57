namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// A control-channel request in flight, polled until its result is collected.
    /// </summary>
    public interface IControlChannelRequestHandler
    {
        bool ResultCollected();

        /// <summary>
        /// True when the gateway accepted the request. Throws the failure the gateway's error stands for.
        /// </summary>
        bool GetResult();
    }
}
