/*
 * Tracks the UI connections to the service, each an EmpowerLiveApp built by the factory for one
 * incoming text-message channel. CreateLiveApp applies the single-connection rule and cancels any
 * pending shutdown, then registers and starts the new app. When an app disconnects, its handler
 * removes and disposes it. If quitting on connection loss is enabled and no connection remains, a
 * one-shot timer calls the shutdown callback after 10 seconds. The connection list and the timer
 * are shared by callers and disconnect callbacks, so access to them goes through _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.App.Connection;

public class LiveAppHandler
{
    private EmpowerLiveAppFactory _empowerLiveAppFactory;
    private bool _quitOnConnectionLost;
    private System.Action _requestShutdown;
    private bool _allowMultipleConnections;
    private bool _disposing;
    /// <summary>
    /// Set when a shutdown is scheduled, and disposed and set to null when a new connection arrives
    /// before it fires.
    /// </summary>
    private Timer _delayTimer;

    private readonly List<EmpowerLiveApp> _connections;
    private readonly object _lock;

    public LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, System.Action requestShutdown, bool allowMultipleConnections = false)
    {
        _empowerLiveAppFactory = empowerLiveAppFactory;
        _quitOnConnectionLost = quitOnConnectionLost;
        _requestShutdown = requestShutdown;
        _allowMultipleConnections = allowMultipleConnections;
        _connections = new List<EmpowerLiveApp>();
        _lock = new object();
    }

    /// <summary>
    /// _disposing is set first, so disconnects raised while connections are killed skip teardown
    /// and schedule no shutdown. A shutdown already scheduled is cancelled.
    /// </summary>
    public void Dispose(bool killConnections)
    {
        _disposing = true;
        lock (_lock)
        {
            _delayTimer?.Dispose();
        }

        if (killConnections)
        {
            KillConnections();
        }
    }

    private void KillConnections()
    {
        lock (_lock)
        {
            foreach (var con in _connections)
            {
                con.Dispose();
            }
            _connections.Clear();
        }
    }

    public IDisposable CreateLiveApp(ITextMessageCommunication communication)
    {
        lock (_lock)
        {
            // With multiple connections disallowed, a second UI is refused and the caller gets
            // null instead of a live app. For example, with one active connection Count is 1 and
            // the call returns null.
            if (!_allowMultipleConnections && _connections.Count > 0)
            {
                Log.Warn("Rejected incoming UI connection because a UI connection is already active.");
                return null;
            }

            // A connection that arrives within the 10-second window stops the scheduled shutdown.
            _delayTimer?.Dispose();
            _delayTimer = null;
        }

        // The app is created outside the lock and is added to the list in StartLiveAppConnection.
        var liveApp = _empowerLiveAppFactory.Create(communication);
        StartLiveAppConnection(liveApp);

        return liveApp;
    }

    private void StartLiveAppConnection(EmpowerLiveApp liveApp)
    {
        lock (_lock)
        {
            _connections.Add(liveApp);
        }

        StartConnectionWorker(liveApp);
        Log.Info("UI has connected to service.");
    }

    private void StartConnectionWorker(EmpowerLiveApp liveApp)
    {
        // The handler is attached before Start, so a disconnect raised once listening begins still
        // reaches it.
        liveApp.OnDisconnect += () =>
        {
            Log.Info("UI connection has disconnected.");
            TearDownLiveApp(liveApp);
        };
        liveApp.Start();
    }

    private void TearDownLiveApp(EmpowerLiveApp liveApp)
    {
        var shouldDispose = false;
        if (!_disposing)
        {
            lock (_lock)
            {
                // Remove returns false when the app is no longer in the list, so teardown and
                // shutdown scheduling run at most once per app.
                shouldDispose = _connections.Remove(liveApp);
            }
        }
        else
        {
            // we're doing an intentional shutdown, so don't do anything else
            return;
        }

        if (!shouldDispose)
        {
            return;
        }

        if (_quitOnConnectionLost)
        {
            lock (_lock)
            {
                // Shutdown is scheduled only when the last connection has gone. With two
                // connections, losing one leaves Count at 1 and nothing is scheduled.
                if (_connections.Count == 0)
                {
                    DelayedShutdown();
                }
            }
        }
        liveApp.Dispose();
    }

    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        // Only the first registered connection is pinged. With none, the result is false at once,
        // without waiting for the timeout.
        var liveApp = FetchConnection();
        if (liveApp != null)
        {
            return liveApp.PingAsync(timeoutMilliseconds);
        }

        Log.Debug("Ping requested but no UI connection is available.");
        return Task.FromResult(false);
    }

    private void DelayedShutdown()
    {
        Log.Info("Lost connection to UI. Will shut down client in 10s if no new connection is established.");

        lock (_lock)
        {
            _delayTimer = new Timer(_ =>
            {
                Log.Info("Shutting down the service because the UI connection is lost.");
                // A due time of 10000 ms with an infinite period makes the timer fire exactly
                // once.
                _requestShutdown();
            }, null, 10000, Timeout.Infinite);
        }
    }

    private EmpowerLiveApp FetchConnection()
    {
        lock (_lock)
        {
            return _connections.FirstOrDefault();
        }
    }
}
