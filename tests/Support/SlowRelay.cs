using System.Net;
using System.Net.Sockets;
using Hosts;

namespace Tests.Support;

/// <summary>
/// A slow controller: a TCP relay on 127.0.0.1 in front of the stand-in controller that holds every piece the
/// client sends for a while before passing it on. ProfileUrl is the stand-ins' profile URL through the relay.
/// </summary>
public sealed class SlowRelay : IDisposable
{
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(300);
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public SlowRelay(StandInHosts hosts)
    {
        _listener.Start();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        ProfileUrl = hosts.ProfileUrl.Replace("%3A" + hosts.ControllerPort, "%3A" + port);
        _ = AcceptAsync(hosts.ControllerPort);
    }

    public string ProfileUrl { get; }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync(int controllerPort)
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                var controller = new TcpClient();
                await controller.ConnectAsync(IPAddress.Loopback, controllerPort);
                _ = CopyAsync(client, controller, Delay);
                _ = CopyAsync(controller, client, TimeSpan.Zero);
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
        }
    }

    private static async Task CopyAsync(TcpClient from, TcpClient to, TimeSpan delay)
    {
        var buffer = new byte[65536];
        try
        {
            int read;
            while ((read = await from.GetStream().ReadAsync(buffer)) > 0)
            {
                await Task.Delay(delay);
                await to.GetStream().WriteAsync(buffer.AsMemory(0, read));
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }

        from.Dispose();
        to.Dispose();
    }
}
