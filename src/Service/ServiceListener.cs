using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// Accepts configurator connections from the server communication factory and hands each to the headless
/// connection factory. Paths in their commands are relative to workingDirectory (default: the current one).
/// Dispose stops accepting and closes the open connections.
/// </summary>
public class ServiceListener(
    IServiceServerCommunicationFactory communicationServerFactory,
    HeadlessConnectionFactory connectionFactory,
    string workingDirectory) : IDisposable
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly List<IDisposable> _connections = new();

    public void Start()
    {
        communicationServerFactory.Start();
        _ = Task.Run(AcceptConnectionsAsync);
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        communicationServerFactory.Dispose();
        lock (_connections)
        {
            foreach (var connection in _connections)
            {
                connection?.Dispose();
            }

            _connections.Clear();
        }
    }

    private async Task AcceptConnectionsAsync()
    {
        while (!_cancellation.IsCancellationRequested)
        {
            try
            {
                var communication = await communicationServerFactory.AcceptAsync(_cancellation.Token);
                lock (_connections)
                {
                    _connections.RemoveAll(c => c is SocketTextMessageCommunication { Closed.IsCompleted: true });
                    _connections.Add(connectionFactory.Create(communication, workingDirectory));
                }
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Log.Warn($"Accepting a configurator connection failed: {e.Message}");
            }
        }
    }
}
