using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Interfaces;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Communication.Rpc
{
    /// <summary>
    /// Newline-delimited JSON-RPC 2.0 to the VPN driver service, with rpcService answering the service's calls.
    /// Calls block. A lost link surfaces as IOException (inside an AggregateException from Request); a remote
    /// error as RemoteInvocationException (inside an AggregateException from Request, plain from Request&lt;T&gt;);
    /// a reply of the wrong shape as FormatException from Request&lt;T&gt;.
    /// </summary>
    public class VpnRpc
    {
        private readonly object _rpcService;
        private readonly ITextCommunicationFactory _communicationFactory;
        private readonly object _lock = new();
        private JsonRpc _rpc;

        public event Action OnDisconnected;

        public VpnRpc(object rpcService, ITextCommunicationFactory communicationFactory)
        {
            _rpcService = rpcService;
            _communicationFactory = communicationFactory;
        }

        /// <summary>
        /// Replaces any earlier connection. Throws IOException when the service cannot be reached.
        /// </summary>
        public void Connect()
        {
            Close();
            var stream = _communicationFactory.Connect();
            // Fields too: some contracts (DisconnectedGateway) carry their JSON names on readonly fields.
            var formatter = new SystemTextJsonFormatter();
            formatter.JsonSerializerOptions.IncludeFields = true;
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, formatter), _rpcService);
            rpc.Disconnected += HandleDisconnected;
            lock (_lock)
            {
                _rpc = rpc;
            }

            rpc.StartListening();
        }

        /// <summary>
        /// Closes without raising OnDisconnected.
        /// </summary>
        public void Close()
        {
            JsonRpc rpc;
            lock (_lock)
            {
                rpc = _rpc;
                _rpc = null;
            }

            if (rpc == null)
            {
                return;
            }

            rpc.Disconnected -= HandleDisconnected;
            rpc.Dispose();
        }

        public void Notification(string method, object parameter)
        {
            Wait(parameter == null ? Rpc.NotifyAsync(method) : Rpc.NotifyAsync(method, parameter));
        }

        public void Request(string method, object parameters, int? timeoutMilliseconds = null)
        {
            using var timeout = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds ?? 0);
            var arguments = parameters == null ? Array.Empty<object>() : new[] { parameters };
            Wait(Rpc.InvokeWithCancellationAsync(method, arguments, timeout.Token));
        }

        public T Request<T>(string method, params object[] parameters)
        {
            using var timeout = CommunicationHelper.GetTimeoutTokenSource();
            try
            {
                return Rpc.InvokeWithCancellationAsync<T>(method, parameters, timeout.Token).GetAwaiter().GetResult();
            }
            catch (ConnectionLostException e)
            {
                throw new IOException(e.Message, e);
            }
            catch (OperationCanceledException e) when (e is not TaskCanceledException)
            {
                throw new TaskCanceledException(e.Message, e);
            }
            catch (System.Text.Json.JsonException e)
            {
                throw new FormatException(e.Message, e);
            }
        }

        private JsonRpc Rpc
        {
            get
            {
                lock (_lock)
                {
                    return _rpc ?? throw new IOException("Not connected to the VPN driver service.");
                }
            }
        }

        /// <summary>
        /// Keeps the AggregateException of Task.Wait, with a lost connection turned into an IOException in it.
        /// </summary>
        private static void Wait(Task task)
        {
            try
            {
                task.Wait();
            }
            catch (AggregateException e) when (e.InnerException is ConnectionLostException lost)
            {
                throw new AggregateException(new IOException(lost.Message, lost));
            }
        }

        private void HandleDisconnected(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Info($"VPN driver service connection lost: '{args.Description}' ({args.Reason}).");
            lock (_lock)
            {
                if (_rpc == sender)
                {
                    _rpc = null;
                }
            }

            OnDisconnected?.Invoke();
        }
    }
}
