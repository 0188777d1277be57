/*
 * Drives one gateway connection through repeated Process calls, each gated by a reconnect retry
 * timer. A cycle creates a control-channel client through the factory when none exists. It then
 * sends a login with the current tokens, and sends token updates whenever the token provider or
 * device-claims consumer reports new ones. Last, it reports unreachable sites once their own timer
 * allows. Token events only set flags and the stage, which the next cycle acts on. Server
 * rejections arrive as exceptions, which Process turns into token refreshes, a forced re-login or
 * a halted reconnect timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using static Shared.Client.Logic.Components.Gateway.Types.ProcessResult;
using static Shared.Client.Logic.Components.ControlChannel.Interfaces.Connection;
using static Shared.Client.Logic.Provider.Interfaces.TokenValidity;

using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic
    {
        /// <summary>
        /// Stage of the token exchange: Login sends a full login, Update sends tokens over the
        /// logged-in channel, and Nothing means no token request is due. The field starts at Login,
        /// so the first connected cycle logs in.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update,
        }

        /// <summary>
        /// Created in ProcessInternal and set back to null by DisposeControlChannel; a client whose
        /// connection is Closed is disposed and recreated in the same cycle.
        /// </summary>
        private IControlChannelClient? _controlChannelClient;
        private readonly object _controlChannelDisposeLock = new();

        /// <summary>
        /// A pending request is kept across cycles until its result is collected, so each cycle
        /// only polls it. Both handlers are cleared whenever the channel is replaced or disposed.
        /// </summary>
        private IControlChannelRequestHandler? _loginRequestHandler;
        private IControlChannelRequestHandler? _updateTokensRequestHandler;

        private TokenActions _tokenAction = TokenActions.Login;

        // Whether we have given the action to wait for updated to claims token via token manager.
        private bool _waitingClaimsTokenUpdate;

        // Whether the request tokens were incomplete.
        private bool _hasIncomingTokenDuringRequest;

        // Indicates whether we have detected that the claims token is invalidated by the controller.
        private bool _invalidClaimsTokenDetected;

        // Sites that became unreachable.
        private IEnumerable<string>? _pendingUnreachableSites;

        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly RetryTimer _reconnectRetryTimer;
        /// <summary>
        /// Delays sending unreachable sites and is separate from the reconnect timer that gates
        /// Process.
        /// </summary>
        private readonly RetryTimer _unreachableSiteTimer;

        /// <summary>
        /// Passed to GetEntitlementToken to pick the entitlement token for login and update
        /// requests; may be null.
        /// </summary>
        private readonly string? _siteId;
        private readonly string _debugName;

        public bool IsConnected { get; private set; }
        /// <summary>
        /// True while the channel is down, a token request is due, or an unreachable-sites list
        /// waits to be sent.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;
        public string GatewayName { get; }

        public GatewayLogic(string? siteId,
                            string gatewayName,
                            string debugName,
                            IControlChannelFactory controlChannelFactory,
                            ITokenProvider tokenProvider,
                            IDeviceClaimsTokenConsumer deviceTokenConsumer,
                            RetryTimer increasingRetryTimer,
                            RetryTimer unreachableSiteTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = increasingRetryTimer;
            _unreachableSiteTimer = unreachableSiteTimer;
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            
            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        /// <summary>
        /// Only the reconnect timer is affected; ForceNeverTimeout is used to stop further cycles
        /// for errors that retrying cannot resolve.
        /// </summary>
        private void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
        {
            _reconnectRetryTimer.TimeoutBehavior = behavior;
        }

        /// <summary>
        /// Only moves the stage back to Login, and the existing channel is kept. The new login goes
        /// out on the next connected cycle that is not waiting for a claims token.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        /// <summary>
        /// A newer list replaces any list not yet sent. While the site timer runs normally, its
        /// timeout is extended by a buffer of 3, so the send waits a little longer after each
        /// update.
        /// </summary>
        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            _pendingUnreachableSites = siteNames;
            if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
            {
                _unreachableSiteTimer.AddTimeoutBuffer(3d);
            }
        }

        /// <summary>
        /// Called by all three token event handlers. Marks that fresh tokens exist since the last
        /// request started, and drops any pending update request so the next one carries the new
        /// tokens. A Login stage is kept, because the login sends all tokens and then moves to
        /// Update when this flag is set.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;
            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        /// <summary>
        /// Clearing _waitingClaimsTokenUpdate here releases the login that ProcessApis holds back
        /// after Process requested a refresh.
        /// </summary>
        private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
        {
            if (authenticationData == null)
            {
                // Cleanup is not our responsibility. We just wait for a claims token.
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));
            NewTokenArrived();
            _waitingClaimsTokenUpdate = false;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; while the provider reports entitlement
        /// tokens as expired, the event is ignored.
        /// </summary>
        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Task.CompletedTask; // Cleanup is not our responsibility. We just wait for valid tokens.
            }

            Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));
            NewTokenArrived();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Device claims are only forwarded once entitlement tokens are neither Invalid nor
        /// Expired; a null token is ignored.
        /// </summary>
        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken? deviceClaimsToken)
        {
            if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity is TokenValidity.Invalid or TokenValidity.Expired)
            {
                Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));
            NewTokenArrived();
        }
        
        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Unsubscribing stops later token events from setting a stage, and the stage ends at
        /// Nothing. IsConnected and any pending unreachable sites are left as they are.
        /// </summary>
        private void CleanUp()
        {
            DisposeControlChannel();
            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;
            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            // The lock serializes disposals. The handlers are cleared inside it even when no
            // client exists, since their requests were begun on the channel being discarded.
            lock (_controlChannelDisposeLock)
            {
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;

                if (_controlChannelClient == null)
                {
                    return;
                }

                Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));
                // The factory is cleaned up before the client itself is disposed. The field is
                // nulled last, so ProcessInternal creates a new client on its next cycle.
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        /// <summary>
        /// Called repeatedly with the current time, and does work only once the reconnect timer has
        /// expired. Success, Continue and Aborted reset the timer. Failed and most caught
        /// exceptions leave the restarted timer running, and every path other than a non-failed
        /// result ends with IsConnected false.
        /// </summary>
        public void Process(Time currentTime)
        {
            if (!_reconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Restarting before the work means a Failed cycle or a thrown error waits a full
                // retry interval before the next attempt.
                _reconnectRetryTimer.RestartTimer(currentTime);
                var result = ProcessInternal(currentTime);
                // Any cycle that does not throw, other than one that only waits for the refreshed
                // claims token, restores the single claims-token refresh allowed below.
                if (!_waitingClaimsTokenUpdate)
                {
                    _invalidClaimsTokenDetected = false;
                }
                switch (result)
                {
                    case Failed:
                        // Fall out
                        break;
                    // Aborted also lands here. IsConnected is refreshed only on Success, so
                    // Continue and Aborted cycles keep the previous value.
                    default: // Success or Continue
                        _reconnectRetryTimer.Reset();
                        if (result == Success)
                        {
                            IsConnected = _controlChannelClient?.Connection == Connected;
                        }
                        return;
                }
            }
            catch (ClaimsTokenInvalidException cti)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {cti.Message}."));
                // Example: a login throws, so the flag is set, a refresh is requested and waiting
                // starts. Cycles while waiting skip the login and keep the flag. The new token
                // clears waiting, and if that login throws again, the timer is halted. If the
                // provider refuses the refresh, waiting stays off and the next non-throwing cycle
                // clears the flag.
                if (_invalidClaimsTokenDetected)
                {
                    // Refreshing has already benn tried and is not helping. Stop timer to prevent further connection attempts.
                    ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));
                    // Only when RefreshClaimsToken returns true does the next login wait for the
                    // new claims token.
                    if (_tokenProvider.RefreshClaimsToken(cti.TokenId))
                    {
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException nct)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {nct.Message}. Will try to refresh."));
                _reconnectRetryTimer.Reset();
                // When UpdateTokenId returns true, the login is redone but held back until
                // HandleClaimsTokenUpdated delivers the new claims token.
                if (_tokenProvider.UpdateTokenId(nct.TokenId))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException et)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{et.Message}."));
                _reconnectRetryTimer.Reset();
                // The stage is left unchanged; the new entitlement token reaches the server
                // through the update path once its event fires.
                _tokenProvider.UpdateTokenId(et.TokenId);
            }
            catch (ApiVersionIncompatibleException avie)
            {
                Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{avie.Message}'."));
                // Retrying cannot help against an incompatible API, so reconnect cycles are
                // halted.
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(_debugName.CreateCallerLog("Session not found."));
                _reconnectRetryTimer.Reset();
                // The session is redone with a new login on the existing channel, without waiting
                // for a token refresh.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException ioe)
            {
                Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{ioe.Message}'."));
            }
            catch (Exception e) when (e is InvalidDeviceClaimsException or OperationFailedException)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{e.Message}'."));
            }
            // Reached after a Failed result or any caught exception.
            IsConnected = false;
        }

        /// <summary>
        /// Fails without touching the channel when either token kind is expired. A Closed client is
        /// disposed first, so the same cycle falls through to creating a new one. A fresh client
        /// always restarts at Login with no pending requests. Exceptions other than IOException
        /// from the factory propagate to Process.
        /// </summary>
        private ProcessResult ProcessInternal(Time currentTime)
        {
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Failed;
            }

            var connection = _controlChannelClient;
            if (connection is { Connection: Closed })
            {
                Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
                DisposeControlChannel();
            }

            if (_controlChannelClient != null)
            {
                return ProcessApis(currentTime);
            }

            Log.Info(_debugName.CreateCallerLog("Creating a new connection."));
            try
            {
                connection = _controlChannelFactory.CreateControlChannelClient(this);
            }
            catch (IOException ioe)
            {
                // Failed to create control channel client
                Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {ioe.Message}."));
                return Failed;
            }
            _controlChannelClient = connection;
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            _tokenAction = TokenActions.Login;

            return ProcessApis(currentTime);
        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient is { Connection: Connected };
        }

        private ProcessResult ProcessApis(Time currentTime)
        {
            // A client that exists but is not yet Connected is not treated as a failure. Success
            // keeps the timer reset, and Process then sets IsConnected to false from the
            // connection state.
            if (!ControlChannelConnected())
            {
                return Success;
            }

            // Tokens are up-to-date, or a login attempt in progress, or we have been asked to wait for a new claims token. Process login.
            if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                ProcessResult result = HandleLoginRequest(_controlChannelClient!);
                // Aborted (entitlement token expired and renewal requested) skips the outcome
                // logging. Failed and Continue return at once, so a pending login is polled again
                // next cycle.
                if (result != Aborted)
                {
                    if (result == Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                    }

                    if (result != Success)
                    {
                        return result;
                    }
                    
                    Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
                }

                // If we're still interested in tokens, go to update mode.
                if (_hasIncomingTokenDuringRequest)
                {
                    // Tokens that arrived after the login was sent are delivered by an update in
                    // the same cycle. Without them the stage becomes Nothing and the login result
                    // is returned, including Aborted.
                    _tokenAction = TokenActions.Update;
                }
                else
                {
                    _tokenAction = TokenActions.Nothing;
                    return result;
                }
            }

            if (_tokenAction == TokenActions.Update)
            {
                // Aborted here means there was no token to send, which ends the update stage.
                ProcessResult result = HandleUpdateTokensRequest(_controlChannelClient!);
                if (result != Aborted)
                {
                    if (result == Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                    }

                    if (result != Success)
                    {
                        return result;
                    }

                    Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));

                    // We are still interested in more tokens. Maintain the stage for next cycle.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        // The stage stays Update and Continue is returned. The next cycle builds a
                        // fresh request, since the last one was collected.
                        return Continue;
                    }
                }

                // Nothing left to do.
                _tokenAction = TokenActions.Nothing;
            }


            // If we have unreachable sites, send them over the channel.
            if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                // An empty list is sent at once; a non-empty one first waits for the site timer.
                if (_pendingUnreachableSites.Any())
                {
                    // A timer with behavior Nothing is started instead of checked, so the first
                    // cycle that sees the list only begins the wait.
                    if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Nothing)
                    {
                        // Wait for the timer.
                        _unreachableSiteTimer.RestartTimer(currentTime);
                        return Success;
                    }

                    if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                    {
                        // Continue to wait.
                        return Success;
                    }
                }

                // Send the unreachable site names.
                Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));
                // Sending is begun without polling a result; the list is cleared and the site
                // timer reset right after.
                _controlChannelClient!.BeginSendUnreachableSites(_pendingUnreachableSites);
                _pendingUnreachableSites = null;
                _unreachableSiteTimer.Reset();
            }

            return Success;
        }

        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            // Comparing a null token info to the current time yields false, so a missing
            // entitlement token does not block login. An expired one triggers renewal via
            // UpdateTokenId and returns Aborted without sending a login.
            var entToken = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
            if (entToken?.ExpirationTime < DateTime.Now)
            {
                Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.Reset();
                _tokenProvider.UpdateTokenId(entToken.Value.TokenId);
                return Aborted;
            }
            
            if (_loginRequestHandler == null)
            {
                _loginRequestHandler = CreateLoginRequest(controlChannelClient);
            }

            // If not enough token we return Success and allow the channel to make progress in ChannelLogic
            if (_loginRequestHandler == null)
            {
                // With no claims token yet, nothing is sent and Success lets the cycle carry on.
                return Success;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return Continue;
            }

            var handler = _loginRequestHandler;
            _loginRequestHandler = null;
            // The handler is cleared before its result is mapped, so the next Login stage begins a
            // new request. A false result becomes Failed, and true becomes Success.
            return !handler.GetResult() ? Failed : Success;
        }

        private IControlChannelRequestHandler? CreateLoginRequest(IControlChannelClient controlChannelClient)
        {
            var claimsToken = _tokenProvider.ClaimsToken;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            var entToken = _tokenProvider.GetEntitlementToken(_siteId);

            // Only the claims token is required; device claims and the entitlement token are
            // passed as returned.
            if (claimsToken == default)
            {
                _loginRequestHandler = null; // Remove this to ensure that we create a new login request
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Logging in."));
            // Clearing the flag as the request starts means only tokens that arrive after this
            // point move the stage on to Update.
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entToken);
        }

        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null)
            {
                _updateTokensRequestHandler = CreateTokenUpdateRequest(controlChannelClient);
            }

            if (_updateTokensRequestHandler == null)
            {
                return Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return Continue;
            }

            var handler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            return !handler.GetResult() ? Failed : Success;
        }

        private IControlChannelRequestHandler? CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
        {
            // Expired claims or entitlement tokens are left out rather than sent, and each missing
            // part is passed as null.
            var claimsToken = _tokenProvider.ClaimsTokenValidity != Expired ? _tokenProvider.ClaimsToken : null;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            var entToken = _tokenProvider.EntitlementTokensValidity != Expired ? _tokenProvider.GetEntitlementToken(_siteId) : null;

            // With nothing at all to send, no request is begun, which HandleUpdateTokensRequest
            // reports as Aborted.
            if (claimsToken == default && deviceClaimsToken == null && entToken == null)
            {
                _updateTokensRequestHandler = null; // Remove this to ensure that we create a new update tokens request
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Updating tokens."));
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entToken);
        }
    }
}
