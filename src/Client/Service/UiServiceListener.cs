using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Service;

namespace Shared.Client.Service;

/// <summary>
/// Accepts UI connections on a Unix domain socket and hands each to the LiveAppHandler. A rejected
/// connection is closed at once; an accepted one lives until either side ends it. OnShutdown is raised when
/// the LiveAppHandler asks for shutdown (the last UI connection stayed lost).
/// </summary>
public class UiServiceListener : IServiceListener
{
    private readonly UnixSocketServerCommunicationFactory _server;
    private readonly LiveAppHandler _liveAppHandler;
    private readonly CancellationTokenSource _cancellation = new();
    private int _connections;

    public UiServiceListener(string socketPath, EmpowerLiveAppFactory liveAppFactory)
    {
        _server = new UnixSocketServerCommunicationFactory(socketPath);
        _liveAppHandler = new LiveAppHandler(liveAppFactory, App.App.DefaultQuitOnConnectionLost, RequestShutdown);
    }

    public event Action OnShutdown;

    /// <summary>Without a UI connected there is nothing to ping, and the listener counts as alive.</summary>
    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        return _connections == 0 ? Task.FromResult(true) : _liveAppHandler.PingAsync(timeoutMilliseconds);
    }

    public void Start()
    {
        ServiceListener.StartAccepting(_server, communication => Serve((SocketTextMessageCommunication)communication),
            _cancellation.Token);
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        _liveAppHandler.Dispose(killConnections: true);
        _server.Dispose();
    }

    private void Serve(SocketTextMessageCommunication communication)
    {
        var liveApp = _liveAppHandler.CreateLiveApp(communication);
        if (liveApp == null)
        {
            communication.Dispose();
            return;
        }

        Interlocked.Increment(ref _connections);
        communication.Closed.ContinueWith(_ =>
        {
            Interlocked.Decrement(ref _connections);
            liveApp.Dispose();
        }, TaskScheduler.Default);
        if (liveApp is EmpowerLiveApp empowerLiveApp)
        {
            empowerLiveApp.OnDisconnect += communication.Dispose;
        }
    }

    private void RequestShutdown()
    {
        OnShutdown?.Invoke();
    }
}
