/*
 * Models one VPN site: it keeps the site's configured routes and gateways, picks and resolves a
 * gateway, opens and closes the tunnel through SslWrapper, and handles the control messages that
 * arrive on that tunnel. Connect calls PickGateway and Lookup, then reports the result to the
 * owning ProxyVpnDevice, and CloseTunnel tears the tunnel down. HandleControlPacket reads a type
 * byte, a subtype byte, a two-byte big-endian length and the payload, reassembles fragments and
 * feeds the result back into itself, turns route lists into route add and remove calls, and passes
 * JSON-RPC text to the device. SendTo does the reverse for outgoing JSON-RPC, compressing and
 * fragmenting as needed, while app-health reports can prompt a reconnect to a healthier gateway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;

using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Vpn;


namespace Shared.Proxy
{
#pragma warning disable CA1812
    public class VpnProxySite
    {
        /// <summary>
        /// Owning device; every status change, route change, JSON-RPC message and reconnect request
        /// from this site goes to it.
        /// </summary>
        private ProxyVpnDevice _proxyVpnDevice;
        private const string _debugName = "VPN Proxy Site";

        // Vpn tunnel message header
        private const int CTRL_MSG_HDR_SIZE = 4;
        /// <summary>
        /// Size of the compression byte, which sits at offset 4, right after the control header, in
        /// route and JSON-RPC payloads.
        /// </summary>
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;   // <Compression type>
        /// <summary>
        /// Fragment header: subtype at offset 4, compression at offset 5, then a 4-byte big-endian
        /// count of data bytes still to come after this fragment, so fragment data starts at offset
        /// 10.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;   // <Total Length>

        // TLS record which is what we want to use for our packets
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// Keeps each fragment's length field (data plus the 6 header bytes) within the 65535 that
        /// the two length bytes can hold.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;   // 65535 - CTRL_FRAGMENT_HDR_SIZE
        /// <summary>
        /// A full fragment chunk: the 4-byte control header plus a 65535-byte payload, so SendTo
        /// can reuse one buffer for every chunk.
        /// </summary>
        private const int MAX_PACKET_SIZE = 65539;      // header + max fragment

        /// <summary>
        /// Value of byte 0 in every control packet this class builds, including reassembled
        /// fragments.
        /// </summary>
        private const byte VpnTypeCtrl = 250;
        /// <summary>
        /// Subtype codes carried in byte 1 of a control packet and switched on in
        /// HandleControlPacket.
        /// </summary>
        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;
        private const byte VpnSubTypeExcludedRoutes = 10;

        // compression methods for the data packed
        private const byte Uncompressed = 0x00;
        /// <summary>
        /// Compression code in the byte after the header; it is handed to shim_pack and shim_unpack
        /// as the method selector.
        /// </summary>
        private const byte ZlibCompression = 0x02;

        // Vpn client websocket uses INET (2), but Websocket-shim client uses INET4 (4)
        private const byte IpRouteInet4 = 0x04;   // IPv4
        /// <summary>
        /// Address family codes in route records; each record is the family byte, a prefix-length
        /// byte, then 4 or 16 address bytes.
        /// </summary>
        private const byte IpRouteInet6 = 0x06;   // IPv6

        /// <summary>
        /// Native tunnel handle from shim_connect; 0 means no open tunnel, and both Connect and
        /// CloseTunnel put it back to 0 on teardown.
        /// </summary>
        private uint _tunnel;
        /// <summary>
        /// Gateway chosen by the last Connect; its health and DeadAt fields are updated in place,
        /// so PickGateway and CheckAppHealth see the changes.
        /// </summary>
        private VpnGateway _currentVpnGateway;
        /// <summary>
        /// Hostname passed to shim_connect, or empty when the gateway was given as a literal IP.
        /// </summary>
        private string _currentHost;
        private string _currentIP;
        // We should not forward local traffic until rules are in place
        private bool _tunnelRulesReady;

        /// <summary>
        /// Reassembly buffer for a fragmented message, laid out as the 5-byte header followed by
        /// the data, or null when no sequence is in progress.
        /// </summary>
        private byte[] fragmentPacket;
        /// <summary>
        /// Data bytes collected so far; 0 also marks that the next fragment starts a new sequence.
        /// </summary>
        private uint fragmentPacketPos;
        /// <summary>
        /// Total data length announced by the first fragment of the sequence; later fragments are
        /// checked against it.
        /// </summary>
        private uint fragmentTotalLength;
        /// <summary>
        /// Subtype and compression from the first fragment; later fragments must repeat both, and
        /// they are written into the rebuilt header.
        /// </summary>
        private byte fragmentSubtype;
        private byte fragmentCompression;
#pragma warning disable CA1002
        /// <summary>
        /// Routes learned from the gateway, kept so the next ROUTES message can be diffed against
        /// them; UpdateDynamicRoutes swaps in a new list rather than editing this one.
        /// </summary>
        private List<string> _dynamicRoutes;
        private List<string> _dynamicExcludedRoutes;
#pragma warning restore CA1002

        /// <summary>
        /// Copies the site configuration; the route and gateway lists are shared with the VpnSite,
        /// not copied, so PickGateway's changes to gateways show in both.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn) {
            _proxyVpnDevice = vpn;
            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();

            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            // Stays -1 until something outside this class sets it; UpdateDynamicRoutes passes it
            // to every route add and remove call.
            ProxySiteId = -1L; // invalid handle
        }

        /// <summary>
        /// Exposes the live list, so a caller holding it keeps the old list once
        /// UpdateDynamicRoutes swaps in a new one.
        /// </summary>
        public List<string> DynamicRoutes
        {
            get
            {
                return _dynamicRoutes;
            }
        }

        public List<string> DynamicExcludedRoutes
        {
            get
            {
                return _dynamicExcludedRoutes;
            }
        }

#region Schema JSON

        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("Ip4")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get; set; }

        [JsonPropertyName("Ip6")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; set; }

        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }

        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

#endregion

        /// <summary>
        /// Read-only handle of the open tunnel, 0 when none.
        /// </summary>
        public uint Tunnel
        {
            get
            {
                return _tunnel;
            }
        }

        // Will either return string as-is or a Hostname resolved from DNS
        private string Lookup(string host)
        {
            // A literal IPv4 or IPv6 address is returned unchanged, so Connect sees IP equal to
            // Hostname and leaves the host empty.
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip)) {
                // It's already an IP
                return host;
            }

            try {
                // On purpose make this resolve on network configuration _before_ applying rules
                // The DNS server may be on the VNP or the DNS server may require split tunnel with the local network
                IPHostEntry hostEntry;
                // If resolution fails with one of the caught exception types, the error is logged
                // and the method falls through to return an empty string.
                DNSLookup.Resolve(host, 10, out hostEntry);

                // Correct cross-platform implementation of: IpAddress[new Random().Next(0, _hostEntry->AddressList.Length)]
                Random rnd = new Random();
                // A random entry spreads connects across the addresses; with three addresses,
                // Next(0, 3) gives index 0, 1 or 2.
                return hostEntry.AddressList[rnd.Next(0, hostEntry.AddressList.Length)].ToString();
            }
            catch (SocketException e) {
                SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
            }
            catch (AggregateException e) {
                // Handle swallows only SocketException inner errors; any other inner exception is
                // rethrown as a new AggregateException and leaves Lookup.
                e.Handle((e) => {
                    if (e is SocketException) {
                        SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                        return true;
                    }
                    return false;
                });
            }
            catch (IOException e) {
                SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
            }

            // Empty string on failure; Connect then still has IP different from Hostname, so the
            // hostname is kept as the host.
            return "";
        }

        /// <summary>
        /// Chooses the gateway in stages: a weighted random pick among gateways not failed in the
        /// last 30 seconds that also have the fewest unhealthy apps, then the first gateway that
        /// never failed, then the best fallback. Gateways must not be empty, since Min needs at
        /// least one element.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // First, pick the gateways with minimum unhealthy apps
            var min_unhealthy = Gateways.Min((gw) => gw.AppsUnhealthy);

            // Add up all the weights from our candidate gateways
            int total_weight = 0;
            // First pass only sums the weights, so the random draw below covers exactly the
            // eligible gateways, for example 1 + 3 = 4.
            foreach (VpnGateway gw in Gateways) {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= min_unhealthy)
                    total_weight += gw.Weight;
            }

            // Next, pick any non-dead gateway (weighted)
            if (total_weight > 0) {
                // Draws x in [0, total); with weights 1 and 3, x = 0 picks the first gateway and x
                // = 1, 2 or 3 picks the second, giving a 1:3 split.
                int x = new Random().Next(0, total_weight);
                total_weight = 0;
                foreach (VpnGateway gw in Gateways) {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= min_unhealthy) {
                        total_weight += gw.Weight;
                        // The eligibility test must match the first pass exactly, or the running
                        // sum could never pass x and the loop would fall through.
                        if (total_weight > x)
                            return gw;
                    }
                }
            }

            // Next, pick any gateway that never failed (not weighted)
            foreach (VpnGateway gw in Gateways) {
                // DateTime.MinValue in DeadAt means the gateway never failed, or Connect reset it.
                if (gw.DeadAt == DateTime.MinValue)
                    return gw;
            }

            // Pick the gateway with the longest time since last failure.
            VpnGateway gateway;
            // With no unhealthy apps anywhere, the fallback is the gateway whose DeadAt is
            // earliest; otherwise it is the one with the fewest unhealthy apps. On a tie Aggregate
            // keeps the earlier gateway in the list.
            if (min_unhealthy == 0)
                gateway = Gateways.Aggregate((VpnGateway)null, (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best, best => best);
            else
                gateway = Gateways.Aggregate((VpnGateway)null, (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);

            return gateway;
        }

        /// <summary>
        /// Connects to a gateway picked by PickGateway and reports Connected or Down to the device;
        /// the site only becomes Up later, when the READY control message arrives. It returns the
        /// driver's error code, None on success.
        /// </summary>
        public VpnErrorCode Connect(string p12, string ca) {
            // Clearing the chosen gateway's health and DeadAt first means a failure below stamps a
            // fresh DeadAt, and a success starts its health reporting from zero.
            _currentVpnGateway = PickGateway();

            // Reset the gateway healthcheck
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            // Resolve _currentVpnGateway.Hostname to an actual supported IP address of the gateway
            // Doing the DNS lookup before applying rules will give us the "node-local" IP address for the Controllers
            // On Windows, if we let the VpnDriver DNSLookup the VpnGateway hostname, we will resolve to 1.1.1.x
            _currentIP = Lookup(_currentVpnGateway.Hostname);

            // Unequal means the name was resolved, or resolution failed, so the hostname goes to
            // the driver along with the IP.
            if (_currentIP != _currentVpnGateway.Hostname) {
                // Kept as a Hostname, we must make sure the IP is not in our Ip4/Ip6 for TLS validation in the VpnDriver
                _currentHost = _currentVpnGateway.Hostname;
            }
            else {
                _currentHost = "";
            }

            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));
            VpnDriverError err;
            // The tunnel uses DTLS or QUIC only when Protocol equals "dtls" or "quic" exactly, a
            // case-sensitive match; any other value sets both flags to false. Without
            // SpaConfigWithMode, all three SPA arguments are null.
            _tunnel = SslWrapper.shim_connect(Name, _currentHost, _currentIP, _currentVpnGateway.Port, 30, true,
                _currentVpnGateway.Protocol.Equals("dtls"),
                _currentVpnGateway.Protocol.Equals("quic"),
                p12, ca, SpaConfigWithMode?.Mode.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, null, Shared.Utility.Version.ApplicationVersion.Current().Version, out err);
            // A non-zero handle can come back together with an error, so both are checked and such
            // a handle is disconnected before being dropped.
            if (_tunnel == 0 || err.VpnErrorCode != VpnErrorCode.None) {
                // Stamping DeadAt keeps this gateway out of PickGateway's weighted pick for the
                // next 30 seconds.
                _currentVpnGateway.DeadAt = DateTime.Now;
                _proxyVpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, err.VpnErrorCode);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection to {_currentHost} ({_currentIP}) failed: {err.ToLogString()}"));
                if (_tunnel != 0) {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            } else {
                _proxyVpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection opened with {_currentHost} ({_currentIP})"));
            }
            return err.VpnErrorCode;
        }

        /// <summary>
        /// Only logs, and only while a tunnel is open; closing the tunnel is left to CloseTunnel.
        /// </summary>
        public void Logout() {
            if (_tunnel != 0) {
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Logging out from Site '{Name}'"));
            }
        }

        /// <summary>
        /// Can run with no open tunnel: the Down status and the reset of the rules flag still
        /// happen before the early return.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true) {
            if (sendStatus)
                _proxyVpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
            _tunnelRulesReady = false;
            if (_tunnel == 0)
                return;
            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Closing VpnTunnel from Site '{Name}'"));
            // The field is cleared before shim_disconnect so nothing else uses the handle while it
            // is being torn down.
            uint tunnel = _tunnel;
            _tunnel = 0;
            SslWrapper.shim_disconnect(tunnel);
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            if (addr[0] == 0x00) return false;                           // invalid
            if (addr[0] == 0x7F) return false;                           // loopback
            if (addr[0] == 0xFF && addr[1] == 0xFF && addr[2] == 0xFF && addr[3] == 0xFF) return false; // broadcast
            if ((addr[0] & 0xF0) == 0xE0) return false;                  // multicast
            if (addr[0] == 0xA9 && (addr[1] == 0xFE)) return false;      // link-local
            return true;
        }

        /// <summary>
        /// Rejects multicast (ff00::/8), link-local (fe80::/10), addresses whose first two bytes
        /// are 20 01 or 20 02, the all-zero unspecified address and ::1 loopback.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            if (addr[0] == 0xFF) return false;                           // multicast
            if (addr[0] == 0xFE && (addr[1] & 0xC0) == 0x80) return false;// link-local
            if (addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02)) return false;
            int i;
            for (i = 0; i < addr.Length; i++)
                if (addr[i] != 0)
                    break;
            // i stops at the first non-zero byte: all zeros gives i equal to the length, and for
            // ::1 only the last byte is non-zero and equals 1.
            if (i == addr.Length || i == (addr.Length - 1) && addr[addr.Length - 1] == 1)
                return false;                                          // unspecified / loopback
            return true;
        }

        /// <summary>
        /// Handles one control packet of len bytes; packets shorter than the 4-byte header are
        /// dropped silently. checkHeader enforces the length field, and the internal call for
        /// reassembled fragments skips the check because those lengths can exceed 16 bits.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false) {
            if (len < CTRL_MSG_HDR_SIZE)
                return;

            int payloadLength;
            if (checkHeader) {
                // Big-endian payload length; for example bytes 0x01 0x2C give 300, and len must
                // then be exactly 304.
                payloadLength = packet[2] * 256 + packet[3];
                if ((CTRL_MSG_HDR_SIZE + payloadLength) != len) {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Invalid control packet."));
                    return;
                }
            } else {
                payloadLength = len - CTRL_MSG_HDR_SIZE;
            }

            // Subtypes not listed here are ignored.
            switch (packet[1]) {
                case VpnSubTypeReady:  // Ready
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "READY"));
                    // Should just be first packet from gateway to say we're authorized and gateway rules are in place
                    // Will respond with sending the site status really as "connected"
                    // then the proxy will add rules to the kernel as a unit.
                    //
                    // Why is this important?  Because if we don't have gateway rules in place, and SpaConfigWithMode
                    // is set, we'll report we're "connected" before we can talk to the VPN gateway since our local
                    // ports are all blocked until the tunnel rules are in place.
                    _proxyVpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None);
                    break;

                case VpnSubTypeStatistics:  // Statistics
                    break;

                case VpnSubTypePing:  // Ping
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PING"));
                    // Echoes the caller's buffer back with only the subtype changed, so the
                    // caller's packet is modified.
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(_tunnel, packet, len, 0);
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Sent PONG back"));
                    break;

                case VpnSubTypePong:  // Pong
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PONG"));
                    break;

                case VpnSubTypeRulesInPlace:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "RULES"));
                    // Set once per tunnel; CloseTunnel clears it again.
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;

                case VpnSubTypeRoutes:  // Routes
                case VpnSubTypeExcludedRoutes:  // ExcludedRoutes
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "ROUTES"));
                    // Route messages are ignored unless the site uses entitlement-based routing.
                    if (!EntitlementBasedRouting)
                        break;

                    // An empty payload counts as an uncompressed, empty route list, so every
                    // current dynamic route of that kind is removed below.
                    byte compression = (payloadLength > 0) ? packet[4] : Uncompressed;

                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{compression}'"));

                    byte[] routerefs = packet;
                    int routetail = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    int routelen = (payloadLength > 0) ? payloadLength - 1 : 0;

                    switch (compression) {
                        case Uncompressed:
                            break;
                        case ZlibCompression:
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed routes"));
                                var unpackBuf = new byte[routelen * 64];    // shot in the dark
                                // Inflates into a buffer 64 times the compressed size, and
                                // shim_unpack is given that buffer's length as its limit; a
                                // negative result drops the whole message, leaving existing routes
                                // unchanged.
                                routelen = SslWrapper.shim_unpack(compression, routerefs, routetail, routelen, unpackBuf, unpackBuf.Length);
                                if (routelen < 0) {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack routes"));
                                    return;
                                }
                                // From here the route records are read from the unpacked buffer
                                // starting at offset 0 instead of from the packet after its
                                // header.
                                routerefs = unpackBuf;
                                routetail = 0;
                                break;
                            }
                        default:
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                            return;
                    }

                    var received_routes = new List<string>();
                    int end = routelen + routetail;
                    while (routetail < end) {
                        // A record cut short, or an unknown family, stops parsing, but the routes
                        // read so far are still applied below.
                        if (routetail + 2 > end) {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short route data in ROUTES message, {routetail}/{end}"));
                            break;
                        }
                        byte family = routerefs[routetail];
                        int mask = routerefs[routetail + 1];
                        routetail += 2;
                        string newroute = null;
                        if (family == IpRouteInet4 && mask < 33) {
                            if (routetail + 4 > end) {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv4 route data in ROUTES message, {routetail}/{end}"));
                                break;
                            }
                            var addrIp4 = new byte[4];
                            Array.Copy(routerefs, routetail, addrIp4, 0, 4);
                            // Records with prefix 0, a non-routable address, or on a site without
                            // an IPv4 address are consumed but not kept.
                            if (Ip4 != null && mask > 0 && IsIP4Routeable(addrIp4)) {
                                newroute = $"{new IPAddress(addrIp4).ToString()}/{mask.ToString()}";
                            }
                            routetail += 4;
                        } else if (family == IpRouteInet6 && mask < 129) {
                            if (routetail + 16 > end) {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv6 route data in ROUTES message, {routetail}/{end}"));
                                break;
                            }
                            var addrIp6 = new byte[16];
                            Array.Copy(routerefs, routetail, addrIp6, 0, 16);
                            // Same rule for IPv6: prefix 0, a non-routable address or a site with
                            // no IPv6 address leaves the record unused.
                            if (Ip6 != null && mask > 0 && IsIP6Routeable(addrIp6)) {
                                newroute = $"{new IPAddress(addrIp6).ToString()}/{mask.ToString()}";
                            }
                            routetail += 16;
                        }
                        else {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got illegal address family"));
                            break;
                        }
                        // Duplicate routes inside one message are kept only once.
                        if (newroute != null && !(received_routes.Exists(x => x.Equals(newroute)))) {
                            received_routes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }

                    // The list replaces the previous dynamic list of the same kind, so routes the
                    // gateway no longer sends are removed.
                    UpdateDynamicRoutes(received_routes, packet[1] == VpnSubTypeExcludedRoutes);
                    break;

                case VpnSubTypeIpStates:  // IpStates
                    break;

                case VpnSubTypeJsonRpc:  // JSON-RPC
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "JSONRPC"));

                    // Needs the compression byte plus at least one body byte.
                    if (payloadLength < 2) {  // not enough for compression byte
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Empty JSONRPC Packet."));
                        return;
                    }

                    byte rpcCompression = packet[4];
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{rpcCompression}'"));

                    byte[] refs = packet;
                    int tail = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    int bodylen = payloadLength - 1;

                    switch (rpcCompression) {
                        case Uncompressed:
                            break;
                        case ZlibCompression:
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed SendTo"));
                                var unpackBuf = new byte[bodylen * 64];    // shot in the dark
                                // Same 64-times buffer as for routes; a negative length drops the
                                // message.
                                bodylen = SslWrapper.shim_unpack(rpcCompression, refs, tail, bodylen, unpackBuf, unpackBuf.Length);
                                if (bodylen < 0) {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack SendTo"));
                                    return;
                                }
                                refs = unpackBuf;
                                tail = 0;
                                break;
                            }
                        default:
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                            return;
                    }

                    // The body is decoded as UTF-8 and handed to the device together with this
                    // site's name.
                    _proxyVpnDevice.SendTo(Name, System.Text.Encoding.UTF8.GetString(refs, tail, bodylen));
                    break;

                case VpnSubTypeFragment:  // packet fragment
                    // Too-short fragments also abandon any reassembly in progress.
                    if (payloadLength <= CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE) {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too short fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }
                    // The remaining count at offsets 6 to 9 plus this fragment's data gives the
                    // data still due from this fragment on; for the first fragment that is the
                    // whole message.
                    uint total_length = GetUInt32(packet, 6);
                    uint fragment_length = (uint)(payloadLength - CTRL_FRAGMENT_HDR_SIZE);
                    long announced_length = (long)total_length + fragment_length;

                    // new fragment sequence ?
                    if (fragmentPacketPos == 0) {
                        // The whole message must fit one .NET array once the 5-byte header is
                        // added; if not it is dropped and no sequence starts.
                        if (CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + announced_length > Array.MaxLength) {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too long fragmented message"));
                            fragmentPacket = null;
                            return;
                        }
                        fragmentSubtype = packet[4];
                        fragmentCompression = packet[5];
                        fragmentTotalLength = (uint)announced_length;
                        // the buffer grows as fragments arrive
                        fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragment_length];
                    } else if (packet[4] != fragmentSubtype || packet[5] != fragmentCompression || fragmentTotalLength - fragmentPacketPos != announced_length) {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Out of order fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }

                    long needed = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentPacketPos + fragment_length;
                    if (fragmentPacket.Length < needed) {
                        // Grows by doubling but never past header plus total. Example: total
                        // 100000 sent as 65529 + 34471; the buffer starts at 65534, and the second
                        // fragment needs 100005, so it becomes min(131068, 100005) = 100005.
                        long grown = Math.Max(needed, 2L * fragmentPacket.Length);
                        Array.Resize(ref fragmentPacket, (int)Math.Min(grown, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentTotalLength));
                    }

                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, fragment_length);
                    fragmentPacketPos += fragment_length;
                    // do we have all of the fragments?
                    if (fragmentPacketPos == fragmentTotalLength) {
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = fragmentPacket[3] = 0;
                        fragmentPacket[4] = fragmentCompression;
                        // The state is cleared only after the nested call returns, so the
                        // reassembled message is handled before the next sequence can start.
                        HandleControlPacket(fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentTotalLength, checkHeader: false);
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }
                    break;

                case VpnSubTypeAppHealth:
                    // Health reports are acted on only when the site has an alternative gateway.
                    if (Gateways.Count > 1)
                    {
                        // Payload is 9 bytes: one byte at offset 4, then big-endian total apps at
                        // 5 to 8 and unhealthy apps at 9 to 12.
                        if (payloadLength == 9)
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;
                            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                            // Check if any other gateway has less unhealthy apps
                            if (!CheckAppHealth())
                            {
                                // Reconnect to a more healthy gateway
                                _proxyVpnDevice.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Bad apphealth message"));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false when some other gateway looks healthier than the current one; it also
        /// clears health data that is older than 10 minutes, so stale reports do not steer the
        /// choice.
        /// </summary>
        public bool CheckAppHealth()
        {
            DateTime now = DateTime.Now;
            foreach (VpnGateway gw in Gateways)
            {
                // MinValue marks a gateway with no health report yet, so it is skipped here.
                if (gw.AppsHealthTime > DateTime.MinValue)
                {
                    if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                    {
                        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Reset AppHealth for gateway with id '{gw.Id}'"));
                        gw.AppsTotal = 0;
                        gw.AppsUnhealthy = 0;
                        gw.AppsHealthTime = DateTime.MinValue;
                    }
                }
            }
            foreach (VpnGateway gw in Gateways)
            {
                // A candidate must not have failed in the last 2 minutes and must have strictly
                // fewer unhealthy apps; for example, with current 3 unhealthy, a never-failed
                // gateway reporting 1 returns false. The current gateway can never beat itself.
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Unhealthy gateway detected"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Big-endian read of 4 bytes at pos; 00 00 01 02 gives 258.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos) {
            return (uint)((x[pos] << 24) | (x[pos + 1] << 16) | (x[pos + 2] << 8) | x[pos + 3]);
        }

        /// <summary>
        /// Turns the previous and new lists of one kind (routes or excluded routes) into remove and
        /// add calls on the device, then keeps the new list as the cache.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded) {
            // Get the old list
            List<string> cached = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

            // Diff the old list with the new list, if we have old routes that are missing from the new list
            // then we must remove them from the vpnproxy
            foreach (var route in cached) {
                // Stale routes are removed whether or not they also appear in the static Routes
                // list.
                if (!routes.Exists(x => x.Equals(route))) {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was removed, removing from SdpProxy"));
                    if (excluded) {
                        _proxyVpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                    } else {
                        _proxyVpnDevice.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }

            // Then diff the new list with the old list, we must add all missing entries to the vpnproxy
            // when there's a route that has been removed and then added again within the same interval
            // then we'll hit the last check in the diff against the newRoutes list (so no duplicates are created)
            foreach (var route in routes) {
                // New entries already in the static Routes list are not added again, for excluded
                // routes as well.
                if (!cached.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route))) {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was added, updating in SdpProxy"));
                    if (excluded) {
                        _proxyVpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                    } else {
                        _proxyVpnDevice.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }

            if (excluded) {
                // Keeps the caller's list object itself as the new cache.
                _dynamicExcludedRoutes = routes;
            } else {
                _dynamicRoutes = routes;
            }
        }

        /// <summary>
        /// Sends a JSON-RPC string to the gateway as one control packet, or as fragments when it
        /// exceeds 65535 payload bytes. Returns false if a write is short or a DTLS packet would
        /// exceed one TLS record.
        /// </summary>
        public bool SendTo(string msg) {
            byte[] pktMessage = System.Text.Encoding.UTF8.GetBytes(msg);
            int msg_len = pktMessage.Length;

            // Room for the 5-byte header plus the uncompressed text; the compressed form is
            // written into the same space.
            byte[] packet = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + msg_len];

            packet[0] = VpnTypeCtrl;
            packet[1] = VpnSubTypeJsonRpc;
            packet[4] = Uncompressed;

            System.Buffer.BlockCopy(pktMessage, 0, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, msg_len);

            // we may have the freedom to choose from various compression methods...
            const int kCompressionThreshold = 100;
            if (msg_len > kCompressionThreshold) {
                // Compressed output may use at most the original size, so it only replaces the
                // plain text when shim_pack returns a positive length that fits.
                int n = SslWrapper.shim_pack(ZlibCompression, pktMessage, msg_len, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, msg_len);
                if (n > 0) {
                    msg_len = n;
                    packet[4] = ZlibCompression;
                }
            }
            // The payload length counted from here includes the compression byte.
            msg_len += 1; // including send type

            // DTLS sends each packet whole, so anything over one 16384-byte TLS record is refused
            // rather than fragmented.
            if (msg_len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && this._currentVpnGateway.Protocol.Equals("dtls")) {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Packet size too large for DTLS: {msg_len + CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            // Over 65535 the length no longer fits the two length bytes. Example: a 100000-byte
            // body goes out as 65529 bytes announcing 34471 remaining, then 34471 bytes announcing
            // 0, which the receiving side reassembles.
            if (msg_len > 65535) {
                // we need fragmentation
                // we will reserve maximum space to avoid second allocation

                bool success = true;
                int offset = 0;
                msg_len -= 1; // take out send type
                var chunk = new byte[MAX_PACKET_SIZE];

                while (offset < msg_len) {
                    chunk[0] = VpnTypeCtrl;
                    chunk[1] = VpnSubTypeFragment;
                    int sz = msg_len - offset;
                    if (sz > MAX_FRAGMENT_DATA_LEN)
                        sz = MAX_FRAGMENT_DATA_LEN;
                    // Each chunk's length field counts the 6 fragment-header bytes plus its data.
                    chunk[2] = (byte)((sz + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    chunk[3] = (byte)((sz + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    chunk[4] = VpnSubTypeJsonRpc;
                    // Every chunk repeats the compression method chosen above.
                    chunk[5] = packet[4];
                    var remain = msg_len - offset - sz;
                    chunk[6] = (byte)((remain >> 24) & 0xff);
                    chunk[7] = (byte)((remain >> 16) & 0xff);
                    chunk[8] = (byte)((remain >> 8) & 0xff);
                    chunk[9] = (byte)((remain & 0xff));
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + offset, chunk, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, sz);
                    // A short write stops the loop; chunks already written stay sent, and the
                    // method returns false.
                    if (SslWrapper.shim_write(_tunnel, chunk, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + sz, 0) != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + sz) {
                        success = false;
                        break;
                    }
                    offset = offset + sz;
                }
                return success;
            } else {
                // single send
                packet[2] = (byte)(msg_len / 256);
                packet[3] = (byte)(msg_len % 256);
                return SslWrapper.shim_write(_tunnel, packet, CTRL_MSG_HDR_SIZE + msg_len, 0) == (CTRL_MSG_HDR_SIZE + msg_len);
            }
        }
    }
}
