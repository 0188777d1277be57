using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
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
        StartAccepting(communicationServerFactory, Serve, _cancellation.Token);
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

    /// <summary>
    /// Starts the server and hands each accepted connection to serve until cancelled or the server is closed.
    /// </summary>
    internal static void StartAccepting(IServiceServerCommunicationFactory server, Action<ITextMessageCommunication> serve,
        CancellationToken cancellation)
    {
        server.Start();
        _ = Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                ITextMessageCommunication communication;
                try
                {
                    communication = await server.AcceptAsync(cancellation);
                }
                catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException e)
                {
                    if (!cancellation.IsCancellationRequested)
                    {
                        Log.Warn($"Accepting a connection failed: {e.Message}");
                    }

                    continue;
                }

                serve(communication);
            }
        });
    }

    private void Serve(ITextMessageCommunication communication)
    {
        lock (_connections)
        {
            _connections.RemoveAll(c => c is SocketTextMessageCommunication { Closed.IsCompleted: true });
            _connections.Add(connectionFactory.Create(communication, workingDirectory));
        }
    }
}
