/*
 * Adapts a text message channel to a byte stream, so a newline-delimited reader and writer such as
 * StreamJsonRpc's handler can run over it. Reads pull one message at a time, encode it as UTF-8
 * with a trailing '\n' and hand out its bytes across as many reads as the caller's buffer needs.
 * Writes decode the bytes, gather text until a '\n' arrives and send each finished line as one
 * message. Reads and writes keep separate state; only writes are serialized by a lock.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Base.Stream
{
    /// <summary>
    /// The stream behind TextMessageCommunicationExtensions.AsStream. A read that finds the channel
    /// closed (IOException or a null message) ends the stream.
    /// </summary>
    internal sealed class TextMessageStream : System.IO.Stream
    {
        private readonly ITextMessageCommunication _communication;
        private readonly string _name;
        /// <summary>
        /// Keeps the tail bytes of a UTF-8 character split across writes until the next write
        /// completes it.
        /// </summary>
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Text written but not yet ended by '\n'; it stays here across writes.
        /// </summary>
        private readonly StringBuilder _writeBuffer = new StringBuilder();
        /// <summary>
        /// Serializes writers so the decoder and write buffer are not interleaved and lines go out
        /// in the order they were completed.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The current message's bytes; _readOffset marks how many of them were already returned.
        /// </summary>
        private byte[] _readBuffer = Array.Empty<byte>();
        private int _readOffset;
        private bool _endOfStream;
        private bool _disposed;

        public TextMessageStream(ITextMessageCommunication communication, string name)
        {
            _communication = communication;
            _name = name;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer.AsSpan(offset, count));
        }

        public override int Read(Span<byte> buffer)
        {
            // A new message is fetched only once the previous one is fully handed out. After end
            // of stream no fetch happens and CopyPending returns 0, which tells the reader the
            // stream is done.
            if (!HasPendingBytes() && !_endOfStream)
            {
                string message;
                try
                {
                    message = _communication.ReadMessage();
                }
                catch (IOException e)
                {
                    // The channel throws IOException once it is closed, so this ends the stream
                    // rather than failing the read.
                    Log.Debug($"'{_name}': end of stream. {e.Message}");
                    message = null;
                }

                Accept(message);
            }

            return CopyPending(buffer);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!HasPendingBytes() && !_endOfStream)
            {
                string message;
                try
                {
                    // Cancellation surfaces as OperationCanceledException to the caller and does
                    // not end the stream, since only IOException is caught.
                    message = await _communication.ReadMessageAsync().WaitAsync(cancellationToken);
                }
                catch (IOException e)
                {
                    Log.Debug($"'{_name}': end of stream. {e.Message}");
                    message = null;
                }

                Accept(message);
            }

            return CopyPending(buffer.Span);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Write(buffer.AsSpan(offset, count));
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // The lock is held while every completed line is sent, so one write's lines are not
            // split by another write.
            _writeLock.Wait();
            try
            {
                foreach (var line in TakeCompleteLines(buffer))
                {
                    _communication.SendMessage(line);
                }
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await _writeLock.WaitAsync(cancellationToken);
            try
            {
                foreach (var line in TakeCompleteLines(buffer.Span))
                {
                    await _communication.SendMessageAsync(line);
                }
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Lines are sent as soon as they are complete, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // Setting the flag first means a second Dispose does not dispose the channel
                // again.
                _disposed = true;
                (_communication as IDisposable)?.Dispose();
            }

            base.Dispose(disposing);
        }

        private bool HasPendingBytes() => _readOffset < _readBuffer.Length;

        private void Accept(string message)
        {
            if (message == null)
            {
                // A null message or a closed channel both end the stream for good; later reads
                // return 0.
                _endOfStream = true;
                return;
            }

            // The '\n' is added only when missing, so each message reads as exactly one line. For
            // example, "abc" becomes the 4 bytes "abc\n".
            _readBuffer = Encoding.UTF8.GetBytes(message.EndsWith('\n') ? message : message + "\n");
            _readOffset = 0;
        }

        private int CopyPending(Span<byte> buffer)
        {
            // Hands out no more than the caller's buffer holds. A 4-byte message read with a
            // 2-byte buffer takes two reads of 2 bytes each.
            var count = Math.Min(buffer.Length, _readBuffer.Length - _readOffset);
            _readBuffer.AsSpan(_readOffset, count).CopyTo(buffer);
            _readOffset += count;
            return count;
        }

        /// <summary>
        /// Decodes the bytes (a character split across writes is completed by the next write) and
        /// returns every line now complete, each with its '\n'.
        /// </summary>
        private string[] TakeCompleteLines(ReadOnlySpan<byte> bytes)
        {
            // Passing flush false keeps an incomplete multi-byte sequence inside the decoder
            // instead of turning it into a replacement character.
            var chars = new char[_decoder.GetCharCount(bytes, false)];
            _decoder.GetChars(bytes, chars, false);
            _writeBuffer.Append(chars);

            var text = _writeBuffer.ToString();
            // Everything up to the last '\n' is complete; the rest waits. Writing "a\nb" sends
            // "a\n" and keeps "b", and a later "c\n" then sends "bc\n".
            var end = text.LastIndexOf('\n');
            if (end < 0)
            {
                return Array.Empty<string>();
            }

            _writeBuffer.Remove(0, end + 1);
            // Splitting with RemoveEmptyEntries drops empty lines, so "\n\n" sends nothing; the
            // '\n' lost in the split is added back to each line.
            return text.Substring(0, end + 1).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                       .Select(line => line + "\n").ToArray();
        }
    }
}
