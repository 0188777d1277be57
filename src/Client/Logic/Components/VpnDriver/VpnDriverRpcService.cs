/*
 * Receives the driver service's JSON-RPC calls, each bound by its JsonRpcMethod name, and passes
 * their arguments straight to the matching VpnDriverCommunication handler. It keeps no state
 * beyond the communication it forwards to.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The JSON-RPC target for the driver service's callbacks; each hands over to VpnDriverCommunication.
    /// </summary>
    public class VpnDriverRpcService
    {
        private readonly VpnDriverCommunication _communication;

        public VpnDriverRpcService(VpnDriverCommunication communication)
        {
            _communication = communication;
        }

        [JsonRpcMethod("hello")]
        public void Hello()
        {
            _communication.HandleHello();
        }

        [JsonRpcMethod("status")]
        public void Status(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
        {
            // A status call without sites arrives as null; it is replaced by an empty dictionary
            // so the handler always gets a collection to iterate.
            _communication.HandleOnStatusDelegate(sites ?? new Dictionary<string, SiteStatus>(), ip4, ip6);
        }

        [JsonRpcMethod("send-to")]
        public void SendTo(string id, string siteId, JsonNode message)
        {
            _communication.HandleOnSendToMessage(id, siteId, message);
        }

        [JsonRpcMethod("send-to-error")]
        public void SendToError(string id, string siteId)
        {
            _communication.HandleOnSendToError(id, siteId);
        }

        [JsonRpcMethod("error")]
        public void Error(int code, string message)
        {
            // The integer is cast to VpnErrorCode as it is; a number with no named member still
            // arrives as that numeric value.
            _communication.HandleError((VpnErrorCode)code, message);
        }

        [JsonRpcMethod("log")]
        public void Log(string message)
        {
            _communication.HandleOnLogDelegate(message);
        }

        [JsonRpcMethod("pause-resume")]
        public void PauseResume(bool pause)
        {
            // One flag covers both directions; HandlePauseResume decides what each value means.
            _communication.HandlePauseResume(pause);
        }

        [JsonRpcMethod("network-idle-status")]
        public void NetworkIdleStatus(uint secondsIdle)
        {
            _communication.HandleNetworkIdleStatus(secondsIdle);
        }
    }
}
