using System;
using System.Threading.Tasks;

namespace Shared.Client.Service;

/// <summary>
/// Accepts the UI connections while started. OnShutdown asks the application to shut down.
/// </summary>
public interface IServiceListener : IDisposable
{
    event Action OnShutdown;
    Task<bool> PingAsync(int timeoutMilliseconds);
    void Start();
}
