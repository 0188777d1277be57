using System;
using System.Net.Http;
using Shared.Debug;

namespace Shared.Proxy
{
    /// <summary>
    /// A snapshot of the operating-system proxy settings: a PAC URL and/or one HTTP proxy with its bypass list
    /// (ProxyOverride, ';'-separated).
    /// </summary>
    public class OsProxyConfig
    {
        private const string DirectScript = "function FindProxyForURL(url, host) { return \"DIRECT\"; }";

        public string AutoConfigUrl { get; set; } = "";
        public bool IsAutoConfigUrlEnabled { get; set; }
        public OsHttpProxy HttpProxy { get; set; } = new OsHttpProxy();
        public int TotalProxies { get; set; }
        public string ProxyOverride { get; set; } = "";

        /// <summary>
        /// The PAC script these settings stand for: the script behind an enabled PAC URL, else a script that sends
        /// everything to the HTTP proxy, else one that goes direct. A PAC URL that cannot be read gives the direct
        /// script.
        /// </summary>
        public string GetProxyAutoConfigScript()
        {
            if (IsAutoConfigUrlEnabled && !string.IsNullOrEmpty(AutoConfigUrl))
            {
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    return client.GetStringAsync(AutoConfigUrl).GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
                {
                    Log.Warn($"Failed to read the PAC script from '{AutoConfigUrl}': {e.Message}");
                    return DirectScript;
                }
            }

            if (HttpProxy is { IsEnabled: true })
            {
                return $"function FindProxyForURL(url, host) {{ return \"PROXY {HttpProxy.Server}:{HttpProxy.Port}\"; }}";
            }

            return DirectScript;
        }
    }
}
