/*
 * Presents one site's share of the driver's control channel as a text message stream. Incoming
 * messages for this site id are serialized to JSON and queued in an unbounded channel, which
 * ReadMessage and ReadMessageAsync drain; messages for other sites are ignored. Outgoing text is
 * buffered until a newline arrives, then parsed as one JSON document and sent tagged with the site
 * id. A connection loss, an error for this site or Dispose cancels the token, after which reads
 * end with an IOException.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;

        /// <summary>
        /// Never reset, so once the connection drops or this site errors, every later read fails
        /// and a new instance is needed.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
        /// <summary>
        /// Holds the text sent since the last newline; the append, the newline check and the reset
        /// all happen under _writeLock as one step.
        /// </summary>
        private string _sendBuffer = "";
        private readonly object _writeLock = new();

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        private void FilterIncomingMessage(string siteId, object message)
        {
            if (siteId != _siteId)
            {
                return;
            }
            string json = message.ToJson();
            try
            {
                // TryWrite never blocks on an unbounded channel; after Dispose completes the
                // writer it returns false, and the message is dropped.
                _incomingMessages.Writer.TryWrite(json);
            }
            catch (InvalidOperationException)
            {
                // already closed, ignore
            }
        }

        private void ConnectionChanged(bool connected)
        {
            if (!connected)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        private void Disconnect(string siteId)
        {
            if (siteId != _siteId)
            {
                return;
            }

            _cancellationTokenSource.Cancel();
        }

        public string ReadMessage()
        {
            try
            {
                ValueTask<string> result = _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
                // Blocks the calling thread until a message is queued or the token is cancelled.
                return result.AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Cancellation means the connection or this site's channel went away; it is
                // reported as an IOException that names the site.
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public void SendMessage(string message)
        {
            lock (_writeLock)
            {
                _sendBuffer += message;

                // Nothing is sent until the buffered text contains a newline; e.g. sending "{" and
                // then "}\n" sends one message, parsed from "{}\n".
                if (_sendBuffer.IndexOf('\n') == -1)
                {
                    return;
                }

                var bufferedText = _sendBuffer;
                _sendBuffer = "";

                // The whole buffer must be a single JSON value; otherwise Parse throws after the
                // buffer was already cleared, and that text is lost.
                var jsonMessage = System.Text.Json.JsonDocument.Parse(bufferedText);

                var msg = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId, 
                    Message = jsonMessage
                };

                _vpnDriverCommunication.SendControlChannelMessage(msg);
            }
        }

        public Task SendMessageAsync(string message)
        {
            // Runs the synchronous send on the thread pool; each send is atomic under the lock,
            // but the order of overlapping async sends is not fixed.
            return Task.Run(() => SendMessage(message));
        }
       
        public void Dispose()
        {
            // Unsubscribing first keeps new messages and cancellations from arriving. Cancelling
            // the token and completing the writer then wake any pending read.
            _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
            _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
            _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
            try
            {
                _cancellationTokenSource.Cancel();
                _incomingMessages.Writer.Complete();
            }
            catch (ThreadAbortException)
            {
            }
        }
    }
}
