/*
 * Bridges the client to the VPN driver over a JSON-RPC link built from the given text
 * communication factory, and turns what the driver sends back into events. Outgoing calls go
 * through SendNotification or one of the two SendRequest helpers. These turn transport failures
 * into a Disconnected status plus an IOException, and report remote errors through OnError. The
 * public Handle methods are the inbound side: each logs what it receives and re-raises it as the
 * matching event. When the multi-user filter loads at construction, Deploy maps the site's
 * allocated IPv4 address, and UnDeploy, Close or any loss of the link removes that mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Interfaces;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverCommunication
    {
        public delegate void PauseOrResumeDelegate(bool pause);
        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event CommunicationStatusChangedDelegate OnStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;
        public event PauseOrResumeDelegate OnPauseOrResumeReceived;
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
        public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

        /// <summary>
        /// True only when the multi-user filter reported OK at construction; otherwise every
        /// mapping call below is skipped.
        /// </summary>
        private readonly bool _isMultiClient;
        private readonly VpnRpc _rpc;

        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            var rpcService = new VpnDriverRpcService(this);

            _rpc = new VpnRpc(rpcService, vpnDriverCommunicationFactory);
            // A connection loss reported by the RPC layer runs the same HandleDisconnect path as a
            // failed call, so subscribers see Disconnected and any multi-user mapping is dropped.
            _rpc.OnDisconnected += HandleDisconnect;

            // NO_DLL means no multi-user install is present and is silent; OK turns multi-client
            // mode on; any other result leaves it off and is logged as a warning.
            var result = SslWrapper.shim_mum_enable();
            if (result == SslWrapper.ShimMumResult.OK)
            {
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
            }
            else if (result != SslWrapper.ShimMumResult.NO_DLL)
            {
                Log.Warn($"Multi-user install found, but filter failed to load, error={result}");
            }
        }

        public void HandlePauseResume(bool pause)
        {
            var pauseResumeString = pause ? "Pause" : "Resume";
            Log.Info($"'{pauseResumeString}' received from the driver.");

            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");

            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        /// <summary>
        /// Connected is raised as soon as the RPC link is up, before the hello is sent; HandleHello
        /// only logs a failed hello, so that failure does not make Connect throw.
        /// </summary>
        public void Connect()
        {
            _rpc.Connect();
            SetStatus(VpnDriverCommunicationStatus.Connected);
            HandleHello();
        }

        private void MumRemoveMapping()
        {
            if (_isMultiClient)
            {
                Log.Info($"Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }

        private void MumAddMapping(string ip)
        {
            // A null address is skipped, so a site without an allocated IPv4 gets no mapping.
            if (_isMultiClient && ip is not null)
            {
                Log.Info($"Adding multi-user mapping for {ip}");
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }

        /// <summary>
        /// HandleDisconnect runs first, so subscribers see Disconnected before the RPC link is
        /// closed.
        /// </summary>
        public void Close()
        {
            HandleDisconnect();
            _rpc.Close();
            MumRemoveMapping();
        }

        /// <summary>
        /// The mapping is added only after the deploy request returns without throwing; Sites must
        /// hold at least one entry, since only the first site's IPv4 is mapped.
        /// </summary>
        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            SendRequest(
                "deploy",
                siteConfig
            );
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            SendNotification("undeploy", null);
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            var logLevelString = logLevel.ToString();
            // The level travels as the enum member's name. A remote error makes SendRequest<T>
            // raise OnError and return default, which is 0, so only a nonzero reply from the
            // driver reaches the exception below.
            var remoteResult = SendRequest<int>("setloglevel", logLevelString);
            if (remoteResult != 0)
            {
                throw new OperationFailedException("Couldn't set loglevel");
            }
        }

        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");
            try
            {
                // Capped at one second. Any failure is reduced to a warning, including the
                // IOException thrown after a transport error has already marked the link
                // Disconnected.
                SendRequest("log-extra-info", null, timeoutMilliseconds: 1000);
            }
            catch (Exception)
            {
                Log.Warn("Failed to request logging of extra information.");
            }
        }

        private void HandleDisconnect()
        {
            SetStatus(VpnDriverCommunicationStatus.Disconnected);
            MumRemoveMapping();
        }

        private void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        /// <summary>
        /// Notifications expect no reply. A transport failure marks the link Disconnected and
        /// removes the mapping, then is rethrown as an IOException carrying the original message.
        /// </summary>
        private void SendNotification(string method, object parameter)
        {
            try
            {
                _rpc.Notification(method, parameter);
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        private void SendRequest(string method, object parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch (AggregateException e) when (e.InnerException is RemoteInvocationException remoteException)
            {
                // An AggregateException wrapping a remote error is a reply from the driver, not a
                // broken link: the code is reported through OnError and rethrown as RpcException,
                // and the link stays up. This catch must stay ahead of the general one below,
                // which also matches AggregateException.
                HandleError((VpnErrorCode)remoteException.ErrorCode, remoteException.Message);
                throw new RpcException(new RpcError()
                {
                    Code = remoteException.ErrorCode,
                    Message = remoteException.Message,
                });
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                // Unlike the notification path, a failed request also closes the RPC link itself
                // before reporting the disconnect.
                _rpc?.Close();
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Parameters go out as an array. Here a remote error raises OnError and returns default(T)
        /// instead of throwing, unlike the untyped SendRequest; transport failures still become an
        /// IOException.
        /// </summary>
        private T SendRequest<T>(string method, params object[] parameters)
        {
            try
            {
                return _rpc.Request<T>(method, parameters);
            }
            catch (RemoteInvocationException e)
            {
                HandleError((VpnErrorCode) e.ErrorCode, e.Message);
                return default;
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }
        
        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug($"Log:{logMessage}");
        }

        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
        {
            // The site map is serialized only when debug logging is on, which avoids that cost on
            // every status update.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"OnStatus: '{sites.ToJson()}'");
            }

            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace($"'{contract.ToJson()}'");
            }

            // This changes the caller's contract: whatever Id it held is replaced with the fixed
            // value before sending.
            contract.Id = "staticid";
            SendNotification("send-to", contract);
        }

        public void HandleOnSendToMessage(string id, string siteId, object message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id}', '{siteId}', '{message.ToJson()}'");
            }

            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        public void HandleHello()
        {
            try
            {
                // hello is sent as a notification, so a transport failure arrives as an
                // IOException and is logged here instead of propagating.
                SendNotification("hello", null);
            }
            catch (IOException e)
            {
                Log.Warn($"Unable to send notification '{e.Message}'");
            }
        }

        private void NotifyOnSiteStatusesChanged(
            Sites.Types.Sites sites,
            string ip4,
            string ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }
    }
}
