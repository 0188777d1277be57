/*
 * Resolves a host name with a timeout given in seconds. It asks for both IPv4 and IPv6 addresses
 * when the OS supports IPv6, and only IPv4 otherwise.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        // Resolve host to IP with a timeout
        public static void Resolve(string host, int timeout, out IPHostEntry entry)
        {
            var dnsResolver =
                Dns.GetHostEntryAsync(host, Socket.OSSupportsIPv6 ? AddressFamily.Unspecified : AddressFamily.InterNetwork);
            // The timeout is converted to milliseconds, so 10 waits 10000 ms. A failed lookup
            // makes Wait throw AggregateException, and a timeout throws IOException instead.
            if (!dnsResolver.Wait(timeout * 1000))
                throw new IOException("Timeout when looking up '" + host + "'.");
            entry = dnsResolver.Result;
        }
    }
}
