/*
 * Drives the VPN driver from a periodic Process call and keeps the site status provider in step
 * with it. Process runs a pass only when the reconnect retry timer has timed out. A pass connects
 * when prerequisites allow, pushes the log level, syncs the site config or closes the driver when
 * prerequisites lapse, applies the latest site update from the driver and forwards queued gateway
 * disconnects. Driver events reach the handlers, which ignore them while the session is suspended;
 * site updates are parked in _updatedSites and applied by the next pass. Status tells the owner
 * whether more passes are wanted.
 */
using System;
using System.IO;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogic
    {
        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);

        public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        /// <summary>
        /// Working means more passes are wanted. Only a successful pass with the driver in sync
        /// sets Idle; Process and a site config update set it back to Working.
        /// </summary>
        public LogicStatus Status { get; private set; } = LogicStatus.Working;

        private bool _connected;
        private string _ipV4;
        private string _ipV6;
        private readonly IVpnDriver _vpnDriver;
        /// <summary>
        /// Its behavior is set to Inactive here and after each successful pass, and the timer is
        /// restarted with Normal behavior before each attempt, so a pass that throws leaves it
        /// restarted with Normal behavior.
        /// </summary>
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _debugName;
        /// <summary>
        /// Set on connect and on each log level change; cleared only after SetLogLevel returns, so
        /// an attempt that throws is retried on the next pass.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// True when prerequisites held on the last pass, so the driver is closed only on the first
        /// pass after they lapse, not on every pass.
        /// </summary>
        private bool _canUnDeploy;
        /// <summary>
        /// Latest site update from the driver that has not been applied yet; both the event
        /// handlers and ProcessInternal touch it only under a lock on _siteStatusProvider.
        /// </summary>
        private Sites.Types.Sites _updatedSites;

        public VpnDriverLogic(IVpnDriver vpnDriver, 
                              RetryTimer reconnectRetryTimer,
                              ISiteStatusProvider siteStatusProvider,
                              ICertificateProvider certificateProvider)
        {
            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;
            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;
            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        /// <summary>
        /// Unsubscribes before closing, so no driver event is handled during or after the close.
        /// </summary>
        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;

            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            _vpnDriver.Close();
        }

        public void Process(Time currentTime)
        {
            // Reset on every call, so Status reads Idle only right after a pass that succeeded.
            Status = LogicStatus.Working;
            if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Restarted before the attempt, so an exception below still leaves the timer
                // restarted for the next try.
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                // ProcessInternal returns true on every path that does not throw, so this branch
                // runs whenever the pass completes.
                if (ProcessInternal())
                {
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                    if (!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch (IOException e)
            {
                // Transport and RPC errors are logged and swallowed; the next attempt waits for
                // the retry timer.
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{e.Message}'."));
            }
            catch (RpcException e)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
            }
            catch (FormatException e)
            {
                // Format and not-implemented errors are treated as a driver API mismatch and leave
                // Process as ApiVersionIncompatibleException instead of being retried.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (NotImplementedException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        private bool ProcessInternal()
        {
            if (!_vpnDriver.Connected)
            {
                // Before we are connected, we should check if the driver is needed.
                // If the driver is not necessary, we just ignore it.
                if (!_siteStatusProvider.ArePrerequisitesFulfilled())
                {
                    // Reports success without connecting, so a pass with unmet prerequisites and
                    // no connection touches nothing else.
                    return true;
                }

                Log.Info(_debugName.CreateCallerLog("Connecting."));
                _vpnDriver.Connect();
                // A fresh connection gets the current log level on this same pass.
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }

            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    _vpnDriver.Close(); // actually this just calls undeploy which is enough (and its simpler).
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;
                // We want to keep the driver up to date with configs.
                // The driver also has a lot of internal retry logic in-case some network fails etc.
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    // Runs on every pass while prerequisites hold, keeping the driver on the
                    // provider's current config.
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }

            // Let's update the sites.
            lock (_siteStatusProvider)
            {
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                    // Only the newest update reaches the provider; older ones were overwritten in
                    // HandleOnSiteStatusesChanged.
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            // And we send any queued gateway disconnects (this includes timed-out gateways that are not displayed in the UI).
            var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
            // Only a non-empty batch is sent.
            if (disconnectedSites.Count > 0)
            {
                _vpnDriver.GatewayDisconnected(disconnectedSites);
            }

            return true;
        }

        private void HandleError(VpnErrorCode code, string message)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }

            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));

            // A bad client certificate triggers a VPN certificate renewal, except when a CA
            // certificate update is already pending, which this would otherwise overwrite.
            if (code.IsBadClientCertificate() && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }

            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites,
                                                 string ip4,
                                                 string ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site update because this session is suspended");
                return;
            }

            // VpnDriverOnConnectionChanged clears _connected on disconnect, so updates arriving
            // after that cannot refill sites that were just marked disconnected.
            if (!_connected)
            {
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            var statuses = string.Join(";", sites.Statuses);
            Log.Debug(_debugName.CreateCallerLog($"Statuses: '{statuses}'"));

            lock (_siteStatusProvider)
            {
                if (_updatedSites != null)
                {
                    Log.Debug("Got new sites updated. Ignoring queued.");
                }

                // Replaces any queued update; only the latest is kept.
                _updatedSites = sites;
            }

            _ipV4 = ip4;
            _ipV6 = ip6;
            // _connected is true here, since the check above returned early when it was false.
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site config update because this session is suspended");
                return;
            }

            // This means that new or updated site configuration has been fetched. Application logic should make sure to start driver processing for this
            Status = LogicStatus.Working;
        }

        private void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver connection update because this session is suspended");
                return;
            }

            if (!connected)
            {
                // Reset updates.
                lock (_siteStatusProvider)
                {
                    // The queued update is dropped first, so a stale site list cannot be applied
                    // after all sites are marked disconnected.
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            _connected = connected;
            // The last known addresses are reported even on disconnect; they are not cleared here.
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            // The level itself is read from Log.Level on the next pass, so the argument is not
            // stored.
            _trySetLogLevel = true; // just attempt to set the level.
        }
    }
}
