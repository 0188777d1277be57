using System;
using System.Threading.Tasks;

namespace Shared.Service.Interfaces;

/// <summary>
/// A client that runs as a system service.
/// </summary>
public interface ISystemService : IDisposable
{
    Task StartService(bool blocking = false);
}
