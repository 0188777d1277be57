/*
 * Receives the gateway's JSON-RPC calls and notifications and forwards them to an
 * IControlChannelRemedyEvents receiver. Most methods take one JSON object, turn it into a contract
 * through ConvertToContract, log it, and hand a built value to the matching receiver method.
 * Remedy handlers are awaited, so the reply to the remote caller waits until the receiver
 * finishes. Failed deserialization and failed log collection go back to the caller as
 * LocalRpcException with a JSON-RPC error code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService
    {
        /// <summary>
        /// Set once in the constructor; every incoming call is forwarded to this receiver.
        /// </summary>
        private IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _receiver = receiver;
        }

        /// <summary>
        /// UseSingleObjectParameterDeserialization hands the whole params object to the method as
        /// one JsonNode, instead of binding its members to separate parameters.
        /// </summary>
        [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
        public void GatewayConfigRelay(JsonNode node)
        {
            var contract = ConvertToContract<GatewayConfigRelayContract>(node);
            Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
            _receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
        }

        /// <summary>
        /// Actions run one after another in the order sent, and each is awaited before the next
        /// starts. All of them share the contract's GroupId and DisplayName, and an action whose
        /// type string matches no case is skipped without error.
        /// </summary>
        [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
        public async Task RemedyActionsOneOfAsync(JsonNode node)
        {
            var contract = ConvertToContract<OneOfContract>(node);
            Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");
            foreach (var action in contract.Actions)
            {
                switch (action.Type)
                {
                    case "display-message":
                        await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
                        break;
                    case "otp-authentication":
                        // Guid.Parse throws on a provider id that is not a GUID. That ends the
                        // loop, so later actions in the group are not delivered, and the call
                        // fails.
                        await _receiver.HandleOtpAsync(new RemedyOtp(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Parse(action.ProviderId), contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                    case "password-authentication":
                        await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(action.Message, new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                    case "reason":
                        // Reason remedies have no provider, so Guid.Empty fills that slot.
                        await _receiver.HandleReasonAsync(new RemedyReason(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                }
            }
        }

        [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
        public async Task DisplayMessageAsync(JsonNode node)
        {
            var contract = ConvertToContract<DisplayMessageContract>(node);
            Log.Debug($"Display Message '{contract.Message}'");
            // A null group id marks a standalone action that is not part of a one-of group.
            await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task OtpAuthenticationAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug($"On Otp '{contract.ProviderId}'");
            // The remedy name comes from ParseRemedyName, which falls back to DisplayName when
            // Name is empty.
            await _receiver.HandleOtpAsync(new RemedyOtp(contract.Message, new RemedyProperties(contract.ClaimSuffix, Guid.Parse(contract.ProviderId), ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task PasswordAuthenticationAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug($"On EnterPassword '{contract.Message}'");
            await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(contract.Message, new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
        public async Task ReasonAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug($"On Reason '{contract.Message}'");
            await _receiver.HandleReasonAsync(new RemedyReason(contract.Message, new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
        public void TokenRenewalNotification(JsonNode node)
        {
            var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
            Log.Debug($"On Token renewal notification '{contract.Id}'");
            // TimeLeft is passed through as received, with no conversion.
            _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
        public void TokenRevocation(JsonNode node)
        {
            var contract = ConvertToContract<TokenRevocationContract>(node);
            Log.Debug($"On Token revocation notification '{contract.Id}'");
            _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
        }

        [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
        public void SessionRemoved(JsonNode node)
        {
            var contract = ConvertToContract<SessionRemovedContract>(node);
            Log.Debug($"On Session removed notification '{contract.Reason}'");
            _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
        }

        /// <summary>
        /// Has no single-object flag, so StreamJsonRpc binds the params to the apps parameter
        /// itself, without going through ConvertToContract.
        /// </summary>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(Dictionary<string, AppContract> apps)
        {
            // The dictionary is serialized for the log only when debug logging is on.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
            }
            _receiver.HandleAppUpdate(new AppsContract
            {
                Apps = apps
            });
        }

        [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
        public void SendLogs(JsonNode node)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Send Logs notification '{Serializer.ToJson(node)}'");
            }
            var contract = ConvertToContract<SendLogsContract>(node);

            // NotImplementedException from the receiver marks a client without log collection and
            // is reported with its own code, -33000. Any other failure is logged and reported as
            // -32000. The first matching catch wins, so the specific clause must stay above the
            // general one.
            try
            {
                _receiver.HandleSendLogs(contract.Id, contract.Hostname);
            }
            catch (NotImplementedException)
            {
                throw new LocalRpcException("Log collection is not supported on this Client.") { ErrorCode = -33000 };
            }
            catch (Exception e)
            {
                Log.Error("Failed to collect logs. " + e);
                throw new LocalRpcException("Failed to collect logs. " + e.Message) { ErrorCode = -32000 };
            }
        }

        /// <summary>
        /// Name wins when it is non-empty; otherwise DisplayName is used. For example, Name "" with
        /// DisplayName "A" gives "A".
        /// </summary>
        private static string ParseRemedyName(RemedyContract contract)
        {
            return string.IsNullOrEmpty(contract.Name) ? contract.DisplayName : contract.Name;
        }

        private static T ConvertToContract<T>(JsonNode node)
        {
            // Deserialize returns null when the node is null or holds a JSON null. Content that
            // does not fit T makes JsonSerializer throw instead.
            var contract = JsonSerializer.Deserialize<T>(node);
            if (contract != null)
            {
                return contract;
            }

            Log.Warn("Failed to convert control channel contract.");
            // -32600 is the JSON-RPC code for an invalid request, so the remote caller sees the
            // error as a bad request.
            throw new LocalRpcException("Invalid request") { ErrorCode = -32600 };
        }
    }
}
