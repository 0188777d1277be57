/*
 * Opens a stream socket to the driver service's Unix domain socket path and returns it as a
 * NetworkStream that owns the socket, so disposing the stream closes the socket.
 */
using System.IO;
using System.Net.Sockets;
using Shared.Base.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Connects to the VPN driver service on its Unix domain socket.
    /// </summary>
    public class UnixSocketTextCommunicationFactory : ITextCommunicationFactory
    {
        private readonly string _socketPath;

        public UnixSocketTextCommunicationFactory(string socketPath)
        {
            _socketPath = socketPath;
        }

        public Stream Connect()
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                socket.Connect(new UnixDomainSocketEndPoint(_socketPath));
            }
            catch (SocketException e)
            {
                // On failure the socket is disposed and the SocketException is wrapped in an
                // IOException, the exception that ServiceVpnDriver.Connect documents to its
                // callers.
                socket.Dispose();
                throw new IOException($"Cannot connect to the VPN driver service at '{_socketPath}': {e.Message}", e);
            }

            return new NetworkStream(socket, ownsSocket: true);
        }
    }
}
