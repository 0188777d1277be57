using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// The server side of a local connection point: Start opens it, AcceptAsync waits for the next client and
/// returns it as a text-message communication, Dispose closes it.
/// </summary>
public interface IServiceServerCommunicationFactory : IDisposable
{
    void Start();
    Task<ITextMessageCommunication> AcceptAsync(CancellationToken cancellationToken);
}
