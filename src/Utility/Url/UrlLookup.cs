using System;
using System.Net;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Utility.Url
{
    public static class UrlLookup
    {

        /// <summary>
        /// Returns the URL with its host replaced by the first resolved address, or null on any
        /// failure. ips stays null when resolving fails.
        /// </summary>
        public static Uri Lookup(Uri url, out IPAddress[] ips)
        {
            ips = null;
            try
            {
                // Try to resolve in case it's a DNS name:
                var host = url.Host;
                Log.Info($"Resolving hostname '{host}'");
                if (IPAddress.TryParse(host, out var ip))
                {
                    ips = new[] {ip};
                }
                else
                {
                    // Uses a 10-second timeout. An empty address list throws on [0], which is
                    // caught and returns null.
                    DNSLookup.Resolve(host, 10, out var entry);
                    host = entry.AddressList[0].ToString();
                    ips = entry.AddressList;

                    Log.Info($"Resolved IPs: {ips.ToArrayString()}");
                }

                return new UriBuilder(url) { Host = host }.Uri;
            }
            catch (AggregateException e)
            {
                // This is normal on macOS that the actual exception is an aggregate exception for a timeout
                // when called from .NET 8
                Log.Warn($"Lookup of '{url?.Host}' failed: {e.InnerException?.Message}");
            }
            catch (Exception e)
            {
                Log.Warn($"Lookup of '{url?.Host}' failed: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Discards the resolved addresses.
        /// </summary>
        public static Uri Lookup(Uri url) => Lookup(url, out _);
    }
}
