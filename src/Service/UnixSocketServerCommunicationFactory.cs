using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// A Unix domain socket server at socketPath. Start removes a stale socket file, binds and listens; the file
/// is readable and writable by the owner only. Dispose closes the socket and removes the file.
/// </summary>
public class UnixSocketServerCommunicationFactory(string socketPath) : IServiceServerCommunicationFactory
{
    private Socket _socket;

    public void Start()
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(socketPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (File.Exists(socketPath))
        {
            File.Delete(socketPath);
        }

        _socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        _socket.Bind(new UnixDomainSocketEndPoint(socketPath));
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        _socket.Listen();
        Log.Info($"Listening on '{socketPath}'.");
    }

    public async Task<ITextMessageCommunication> AcceptAsync(CancellationToken cancellationToken)
    {
        var socket = _socket ?? throw new ObjectDisposedException(nameof(UnixSocketServerCommunicationFactory));
        return new SocketTextMessageCommunication(await socket.AcceptAsync(cancellationToken));
    }

    public void Dispose()
    {
        if (_socket == null)
        {
            return;
        }

        _socket.Dispose();
        _socket = null;
        try
        {
            File.Delete(socketPath);
        }
        catch (IOException e)
        {
            Log.Warn($"Could not remove '{socketPath}': {e.Message}");
        }
    }
}
