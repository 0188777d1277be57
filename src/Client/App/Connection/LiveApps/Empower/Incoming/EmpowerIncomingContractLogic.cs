using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the UI's calls for one connection: each contract logic does its work against the StatusProvider and
/// its result goes back to the UI. After Dispose (the connection is gone) calls do nothing.
/// </summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider) : IDisposable
{
    private volatile bool _disposed;

    public object ContractResponse<T>(ContractLogic<T> contractLogic)
    {
        if (_disposed)
        {
            Log.Debug($"Ignoring '{contractLogic.GetType().Name}': the UI connection is closed.");
            return null;
        }

        return contractLogic.Execute(statusProvider);
    }

    /// <summary>
    /// The user signs out; stored credentials are kept only when the user chose to keep them.
    /// </summary>
    public void Logout()
    {
        statusProvider.Logout(clearCredentials: !statusProvider.AppSettings.KeepCredentials);
    }

    public Task SuspendAsync()
    {
        return statusProvider.SuspendAsync();
    }

    public void Resume()
    {
        statusProvider.Resume();
    }

    public void Shutdown()
    {
        statusProvider.Shutdown();
    }

    public void Dispose()
    {
        _disposed = true;
    }
}
