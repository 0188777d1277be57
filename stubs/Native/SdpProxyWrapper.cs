// STAND-IN for the native local proxy library (Shared.Proxy.SdpProxyWrapper) that ProxyVpnDevice drives.
// A plain stand-in: it records the gateways, routes, DNS servers and search domains, DNS rewriter and PAC
// script it is given for the tests to query through the internal accessors,
// reads each registered gateway's tunnel and hands the control packets (type 250) to the gateway's control
// callback, and calls the close callback when the tunnel closes. It does not proxy traffic.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Shared.Ssl;

namespace Shared.Proxy
{
    public static class SdpProxyWrapper
    {
        public delegate void ProxyErrorCallback(string message, IntPtr param);

        public delegate void ProxyLogCallback(string message, int level);

        public delegate void ProxyPacCallback(string pacurl);

        public delegate void VpnCloseCallback(long id, IntPtr param);

        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

        private const byte VpnTypeCtrl = 250;
        private const int MaxPacketSize = 4 + 65535;

        internal sealed record Route(string Ip, string Mask, long GatewayId);

        internal sealed class Gateway
        {
            public long Id;
            public string Name, Ip4;
            public uint Tunnel;
            public volatile bool Removed;
            public VpnCtrlCallback CtrlCallback;
            public IntPtr CtrlParam;
            public VpnCloseCallback CloseCallback;
            public IntPtr CloseParam;
        }

        /// <summary>
        /// What one proxy instance was given. Lock the instance while reading its lists.
        /// </summary>
        internal sealed class ProxyState
        {
            public string CurrentPacScript, RewriterDnsServers, RewriterSearchDomains;
            public ProxyLogCallback LogCallback;
            public ProxyErrorCallback ErrorCallback;
            public IntPtr ErrorParam;
            public readonly Dictionary<long, Gateway> Gateways = new Dictionary<long, Gateway>();
            public readonly List<Route> Routes = new List<Route>();
            public readonly List<Route> ExcludedRoutes = new List<Route>();
            public readonly List<string> DnsServers = new List<string>();
            public readonly List<string> DnsSearchDomains = new List<string>();
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();
        }

        private static readonly ConcurrentDictionary<IntPtr, ProxyState> Proxies = new ConcurrentDictionary<IntPtr, ProxyState>();
        private static long _lastProxy;
        private static long _lastGateway;

        /// <summary>The live proxy instances, oldest first.</summary>
        internal static ProxyState[] All() => Proxies.OrderBy(p => (long)p.Key).Select(p => p.Value).ToArray();

        internal static ProxyState Proxy(IntPtr proxy) => Proxies.TryGetValue(proxy, out var state) ? state : null;

        private static void Update(IntPtr proxy, Action<ProxyState> change)
        {
            if (Proxies.TryGetValue(proxy, out var state))
            {
                lock (state)
                {
                    change(state);
                }
            }
        }

        private static void Note(ProxyState state, string message) =>
            state.LogCallback?.Invoke(message, (int)Shared.Debug.LogLevel.Debug);

        public static IntPtr sdp_proxy_new()
        {
            var proxy = new IntPtr(Interlocked.Increment(ref _lastProxy));
            Proxies[proxy] = new ProxyState();
            return proxy;
        }

        public static void sdp_proxy_free(IntPtr proxy)
        {
            sdp_proxy_stop(proxy);
            sdp_proxy_reset(proxy);
            Proxies.TryRemove(proxy, out _);
        }

        /// <summary>
        /// Blocks until sdp_proxy_stop; 0 = stopped normally.
        /// </summary>
        public static int sdp_proxy_run(IntPtr proxy)
        {
            if (!Proxies.TryGetValue(proxy, out var state))
            {
                return -1;
            }

            Note(state, "proxy running (stand-in: traffic is not proxied)");
            state.Stopped.Wait();
            return 0;
        }

        public static void sdp_proxy_stop(IntPtr proxy) => Proxy(proxy)?.Stopped.Set();

        /// <summary>
        /// Drops every gateway, route and DNS setting. As with sdp_proxy_del_gateway, the tunnels stay
        /// open for their owner to close.
        /// </summary>
        public static void sdp_proxy_reset(IntPtr proxy) => Update(proxy, state =>
        {
            foreach (var gateway in state.Gateways.Values)
            {
                gateway.Removed = true;
            }

            state.Gateways.Clear();
            state.Routes.Clear();
            state.ExcludedRoutes.Clear();
            state.DnsServers.Clear();
            state.DnsSearchDomains.Clear();
            state.RewriterDnsServers = state.RewriterSearchDomains = null;
        });

        // Listen, PAC-serving, no-proxy and default-proxy settings: the stand-in serves no traffic, so they are not kept.
        public static void sdp_proxy_set_listen_host(IntPtr proxy, string host) { }

        public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host) { }

        public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts) { }

        public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts) { }

        public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback) { }

        public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostPort) { }

        public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string regexp) { }

        public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level) =>
            Update(proxy, s => s.LogCallback = callback);

        public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param) =>
            Update(proxy, s => (s.ErrorCallback, s.ErrorParam) = (callback, param));

        public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script) => Update(proxy, s => s.CurrentPacScript = script);

        public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string script) => Update(proxy, s => s.CurrentPacScript = script);

        /// <summary>
        /// Registers the gateway of a site on its tunnel (a SslWrapper handle) and starts reading it.
        /// Returns the gateway id, or -1 for an unknown proxy.
        /// </summary>
        public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, uint tunnel,
            VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
        {
            if (!Proxies.TryGetValue(proxy, out var state))
            {
                return -1;
            }

            var gateway = new Gateway
            {
                Id = Interlocked.Increment(ref _lastGateway), Name = name, Ip4 = ip4, Tunnel = tunnel,
                CtrlCallback = ctrlCallback, CtrlParam = ctrlParam, CloseCallback = closeCallback, CloseParam = closeParam
            };
            lock (state)
            {
                state.Gateways[gateway.Id] = gateway;
            }

            Note(state, $"gateway {gateway.Id} '{name}' on tunnel {tunnel}");
            new Thread(() => ReadTunnel(state, gateway)) { IsBackground = true, Name = $"SdpProxyTunnel{tunnel}" }.Start();
            return gateway.Id;
        }

        /// <summary>
        /// Hands each control packet of the tunnel to the control callback (in unmanaged memory, as
        /// the native library does); other packets would be traffic, which is not proxied. When the
        /// tunnel closes while the gateway is still registered, the close callback is called.
        /// </summary>
        private static void ReadTunnel(ProxyState state, Gateway gateway)
        {
            var buffer = new byte[MaxPacketSize];
            int length;
            while ((length = SslWrapper.shim_read(gateway.Tunnel, buffer, buffer.Length)) > 0 && !gateway.Removed)
            {
                if (buffer[0] != VpnTypeCtrl)
                {
                    continue;
                }

                var packet = Marshal.AllocHGlobal(length);
                try
                {
                    Marshal.Copy(buffer, 0, packet, length);
                    gateway.CtrlCallback(gateway.Id, packet, length, gateway.CtrlParam);
                }
                catch (Exception e)
                {
                    state.ErrorCallback?.Invoke($"control packet of gateway {gateway.Id}: {e.Message}", state.ErrorParam);
                }
                finally
                {
                    Marshal.FreeHGlobal(packet);
                }
            }

            if (!gateway.Removed)
            {
                Note(state, $"tunnel {gateway.Tunnel} of gateway {gateway.Id} closed");
                gateway.CloseCallback(gateway.Id, gateway.CloseParam);
            }
        }

        public static void sdp_proxy_del_gateway(IntPtr proxy, long gatewayId) => Update(proxy, state =>
        {
            if (state.Gateways.Remove(gatewayId, out var gateway))
            {
                gateway.Removed = true;
            }

            state.Routes.RemoveAll(r => r.GatewayId == gatewayId);
            state.ExcludedRoutes.RemoveAll(r => r.GatewayId == gatewayId);
        });

        public static void sdp_proxy_add_route(IntPtr proxy, string ip, string mask, long gatewayId) =>
            Update(proxy, s => s.Routes.Add(new Route(ip, mask, gatewayId)));

        public static void sdp_proxy_del_route(IntPtr proxy, string ip, string mask, long gatewayId) =>
            Update(proxy, s => s.Routes.Remove(new Route(ip, mask, gatewayId)));

        public static void sdp_proxy_add_excluded_route(IntPtr proxy, string ip, string mask, long gatewayId) =>
            Update(proxy, s => s.ExcludedRoutes.Add(new Route(ip, mask, gatewayId)));

        public static void sdp_proxy_del_excluded_route(IntPtr proxy, string ip, string mask, long gatewayId) =>
            Update(proxy, s => s.ExcludedRoutes.Remove(new Route(ip, mask, gatewayId)));

        public static void sdp_proxy_add_dns_server(IntPtr proxy, string server) => Update(proxy, s => s.DnsServers.Add(server));

        public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain) => Update(proxy, s => s.DnsSearchDomains.Add(domain));

        public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string dnsServers, string searchDomains) =>
            Update(proxy, s => (s.RewriterDnsServers, s.RewriterSearchDomains) = (dnsServers, searchDomains));
    }
}
