/*
 * Sends login, token-update and unreachable-site requests over a JSON-RPC connection and reports
 * each outcome to a request handler. Each Begin method records the token ids it sends, fills a
 * contract and passes it to BeginRequest. BeginRequest stamps the API version, invokes the remote
 * method under a timeout and returns the handler at once. A continuation later reports success, or
 * an exception mapped from the server's error code that carries the last recorded claims or
 * entitlement token id. The disconnect handler runs from the connection's event or from Dispose
 * and moves Connection to Closed.
 */
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Owns the JsonRpc connection it is given. Connection starts as Connected and only ever moves
    /// to Closed, on a lost link or on Dispose.
    /// </summary>
    public class ControlChannelClient : IControlChannelClient, IDisposable
    {
        /// <summary>
        /// Members take the numeric codes the gateway returns: NoSession is 0 and each following
        /// member counts up by one, so ClaimsTokenInvalid is 3 and UntrustedClaimsTokenInvalid is
        /// 9. Reordering members changes which server code maps to which exception.
        /// </summary>
        private enum ControlChannelErrorCodes {
            NoSession = 0,
            ServerError,
            InvalidMessage,
            ClaimsTokenInvalid,
            EntitlementTokenInvalid,
            ClaimsTokenExpired,
            EntitlementTokenExpired,
            EntitlementTokenRevoked,
            ClaimsTokenRevoked,
            UntrustedClaimsTokenInvalid
        }

        private readonly JsonRpc _rpc;
        private readonly int _apiVersion;
        private readonly string _debugName;
        /// <summary>
        /// Holds the ids most recently sent by a login or token update. ConvertFromErrorCode reads
        /// them when a later failure is mapped, so the exception names the id most recently sent.
        /// </summary>
        private string _claimsTokenId;
        private string _entitlementTokenId;

        public ControlChannelClient(
            JsonRpc rpc,
            int apiVersion,
            string debugName)
        {
            Connection = Connection.Connected;
            _apiVersion = apiVersion;
            _debugName = debugName;

            _rpc = rpc;
            // Stays subscribed for the object's lifetime; Dispose removes it again.
            _rpc.Disconnected += HandleDisconnect;
        }

        public Connection Connection { get; private set; }

        /// <summary>
        /// Unsubscribing first stops the handler from running through the event while the
        /// connection is disposed. The direct call with null args skips the lost-connection log and
        /// just marks the state Closed.
        /// </summary>
        public void Dispose()
        {
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();
            HandleDisconnect(null, null);
        }

        public IControlChannelRequestHandler BeginLogin(
            Tokens.ClaimsToken claimsToken,
            Tokens.DeviceClaimsToken deviceClaimsToken,
            Tokens.EntitlementToken entitlementToken)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Begin login request with '{claimsToken.Info.TokenId}'."));
            // Recorded before the request goes out so that a failure mapped in the continuation
            // can name these ids.
            _claimsTokenId = claimsToken.Info.TokenId;
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

            var data = new Tokens.Contracts.AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = Tokens.TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };
            // The remote result is read as a bool, but the handler is only told whether the call
            // succeeded, not what value came back.
            return BeginRequest<bool>("login", data);
        }

        public IControlChannelRequestHandler BeginUpdateTokens(
            Tokens.ClaimsToken? claimsToken,
            Tokens.DeviceClaimsToken? deviceClaimsToken,
            Tokens.EntitlementToken? entitlementToken)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Begin update-tokens request."));
            // Only tokens that are supplied replace the stored ids. A null token leaves the
            // previous id in place and goes out as a null field in the contract.
            if (claimsToken is not null)
            {
                _claimsTokenId = claimsToken.Info.TokenId;
            }

            if (entitlementToken is not null)
            {
                _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            }

            var data = new Tokens.Contracts.AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = deviceClaimsToken is null ? null : Tokens.TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };
            return BeginRequest<bool>("update-tokens", data);
        }

        public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Begin send unreachable sites request."));

            var data = new Types.UnreachableSitesContract
            {
                Sites = siteNames
            };
            BeginRequest<bool>("unreachable-sites", data);
        }

        private ControlChannelRequestHandler BeginRequest<T>(
            string method,
            Types.IGatewayContract data)
        {
            // Every request carries the API version given at construction, overwriting whatever
            // the contract held.
            data.Version = _apiVersion;
            // A fresh handler is made for each request. It is returned before the call completes
            // and is given one result by the continuation.
            var handler = new ControlChannelRequestHandler(_debugName);

            // Disposed only when the call has completed, so the timeout can still cancel it.
            var timeout = CommunicationHelper.GetTimeoutTokenSource();
            _rpc
                .InvokeWithParameterObjectAsync<T>(method, data, timeout.Token)
                .ContinueWith(
                    task =>
                    {
                        timeout.Dispose();
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Request '{method}' completed."));
                        // A faulted task is mapped through ConvertFromErrorCode. A canceled task,
                        // including one cancelled by the timeout firing, becomes an IOException.
                        // Any other completion counts as success.
                        if (task.IsFaulted)
                        {
                            // Unwraps the AggregateException so that the type checks in
                            // ConvertFromErrorCode see the RPC exception itself.
                            var e = task.Exception.InnerException ?? task.Exception;
                            handler.CreateRequest()(new Types.AsyncRequestResult<bool>(false, ConvertFromErrorCode(e)), method);
                        }
                        else if (task.IsCanceled)
                        {
                            handler.CreateRequest()(new Types.AsyncRequestResult<bool>(false, new IOException()), method);
                        }
                        else
                        {
                            handler.CreateRequest()(new Types.AsyncRequestResult<bool>(true, null), method);
                        }
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);

            return handler;
        }

        /// <summary>
        /// Only RPC errors carrying a code and lost connections are mapped. Any other exception
        /// yields null, so the handler gets a failed result that has no exception attached.
        /// </summary>
        private Exception? ConvertFromErrorCode(Exception e) =>
            e switch
            {
                RpcException rpcException => ConvertFromErrorCode((ControlChannelErrorCodes)rpcException.RpcError.Code, rpcException),
                RemoteInvocationException remoteInvocationException => ConvertFromErrorCode((ControlChannelErrorCodes)remoteInvocationException.ErrorCode, remoteInvocationException),
                ConnectionLostException => new IOException(),
                _ => null,
            };

        /// <summary>
        /// Example: a remote error with code 5 casts to ClaimsTokenExpired and returns
        /// NewClaimsTokenRequiredException holding the stored claims token id. A code outside 0–9
        /// falls through to default.
        /// </summary>
        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new Types.SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new Types.ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new Types.NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new Types.NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(
                        LogExtensions.CreateCallerLog(_debugName, "Gateway did not accept the device claims."));
                    return new Types.InvalidDeviceClaimsException(code.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(
                        LogExtensions.CreateCallerLog(_debugName, $"Internal Server Error on gateway. {e.Message}."), e);
                default:
                    return new OperationFailedException(
                        LogExtensions.CreateCallerLog(_debugName, $"Something is not right. {e.Message}."), e);
            }
        }

        private void HandleDisconnect(
            object? sender,
            JsonRpcDisconnectedEventArgs? args)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Control channel is disconnected."));
            // args is null only on the call from Dispose, and that call skips the lost-connection
            // log.
            if (args != null)
            {
                var msg = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
                // Stream errors are logged at debug level only; every other reason logs a warning.
                if (args.Reason == DisconnectedReason.StreamError)
                {
                    Log.Debug(msg);
                }
                else
                {
                    Log.Warn(msg);
                }
            }
            // Closed is final, because nothing in this class sets Connection back to Connected.
            Connection = Connection.Closed;
        }
    }
}
