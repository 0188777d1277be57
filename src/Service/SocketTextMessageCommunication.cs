using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;

namespace Shared.Service;

/// <summary>
/// One accepted socket connection as newline-delimited text. Reads return one line without its '\n' and
/// throw IOException once the peer has closed; sends write the text as given (the writer adds the '\n').
/// Closed completes when the connection ends, from either side.
/// </summary>
public class SocketTextMessageCommunication : ITextMessageCommunication, IDisposable
{
    private readonly NetworkStream _stream;
    private readonly StreamReader _reader;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SocketTextMessageCommunication(Socket socket)
    {
        _stream = new NetworkStream(socket, ownsSocket: true);
        _reader = new StreamReader(_stream, new UTF8Encoding(false));
    }

    public Task Closed => _closed.Task;

    public string ReadMessage()
    {
        return Checked(() => Task.FromResult(_reader.ReadLine())).GetAwaiter().GetResult();
    }

    public Task<string> ReadMessageAsync()
    {
        return Checked(async () => await _reader.ReadLineAsync());
    }

    public void SendMessage(string message)
    {
        SendMessageAsync(message).GetAwaiter().GetResult();
    }

    public async Task SendMessageAsync(string message)
    {
        await _writeLock.WaitAsync();
        try
        {
            await Checked(async () =>
            {
                await _stream.WriteAsync(Encoding.UTF8.GetBytes(message));
                return message;
            });
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        if (_closed.TrySetResult())
        {
            _stream.Dispose();
        }
    }

    /// <summary>
    /// A null line (end of stream) or a socket failure closes the connection and becomes an IOException.
    /// </summary>
    private async Task<string> Checked(Func<Task<string>> operation)
    {
        string result;
        try
        {
            result = await operation();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
            Dispose();
            throw new IOException("Local connection is lost.", e);
        }

        if (result == null)
        {
            Dispose();
            throw new IOException("Local connection was closed by the peer.");
        }

        return result;
    }
}
