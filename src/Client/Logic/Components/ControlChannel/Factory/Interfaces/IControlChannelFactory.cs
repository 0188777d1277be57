using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces
{
    public interface IControlChannelFactory
    {
        /// <summary>
        /// Opens a new control channel to the gateway. Throws IOException when it cannot be opened now.
        /// </summary>
        IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);

        /// <summary>
        /// Releases the transport of the last channel made.
        /// </summary>
        void CleanUp();
    }
}
