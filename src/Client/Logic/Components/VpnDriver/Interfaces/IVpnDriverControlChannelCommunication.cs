using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// The driver side of the gateway control channels: messages to and from each site's gateway. As a text
    /// message factory it gives one VpnDriverControlChannel per site.
    /// </summary>
    public interface IVpnDriverControlChannelCommunication : ITextMessageCommunicationFactory
    {
        event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        event ConnectionChangedDelegate OnConnectionChanged;

        void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);

        ITextMessageCommunication ITextMessageCommunicationFactory.Create(string siteId)
        {
            return new VpnDriverControlChannel(this, siteId);
        }
    }
}
