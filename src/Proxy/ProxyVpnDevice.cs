/*
 * Connects a native SDP proxy library to the IVpnDevice contract. The constructor creates the
 * native proxy, seeds it with the OS proxy settings and runs its event loop on a background
 * thread. Deploy parses a deployment and Redeploy starts one ConnectSite thread per site; each
 * thread registers its connected site as a native gateway with its routes, then DNS and PAC
 * settings are applied. Native callbacks come back through static delegates and GCHandles: they
 * route control packets to a site, reconnect closed sites, forward logs and point the OS proxy at
 * the PAC URL the proxy reports. Logout unregisters sites and restores the OS settings captured at
 * construction, and _redeploying (guarded by _redeployLock) stops close callbacks from
 * reconnecting sites during a redeploy.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
// ReSharper disable ConvertToNullCoalescingCompoundAssignment

namespace Shared.Proxy;

/// <summary>
/// Packets are not written through this device, since WritePacket only logs; traffic flows through
/// the gateways and routes registered with the native proxy.
/// </summary>
public class ProxyVpnDevice : IVpnDevice
{
  // hold the callbacks in a static field to prevent the gc from collecting it
  private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
  private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
  private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
  private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
  private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

  /// <summary>
  /// Matches one of the three token properties and its string value, so "claimsToken":"abc" becomes
  /// "claimsToken":"*"; the first [^"]* consumes the colon and the second the value.
  /// </summary>
  private static readonly Regex RedactionRegex = new Regex("\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"");
  private const string RedactionReplacePattern = "\"$1\":\"*\"";

  /// <summary>
  /// Static, so it is shared by every instance and is read by the static callbacks. It holds the OS
  /// proxy settings read in the constructor, which Logout restores when no policy PAC URL is kept.
  /// </summary>
  private static OsProxyConfig _currentOsProxyConfig = null;
  /// <summary>
  /// The last non-empty PAC URL reported by the native proxy, kept so Redeploy can replay it after
  /// re-enabling updates.
  /// </summary>
  private static string  _currentPacUrl = string.Empty;
  /// <summary>
  /// While true, ProxyPacUpdated records the URL but leaves the OS settings alone; Redeploy sets it
  /// during site connection and DNS setup.
  /// </summary>
  private static bool _proxyPacUpdateDisabled = false;

  /// <summary>
  /// Null means nothing is deployed; SetSiteStatus, ConnectSite and Redeploy return early on null,
  /// and Logout nulls it first so running connect threads stop.
  /// </summary>
  private VpnDeployment? _vpnDeployment;
  private readonly Sites _sites = new Sites();
  /// <summary>
  /// Keyed by site name and filled only after a site has connected and been registered as a native
  /// gateway; it is locked on itself.
  /// </summary>
  private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
  private bool _redeploying = false;
  /// <summary>
  /// Counts the sites whose ConnectSite gave up on an unrecoverable error; Redeploy stops waiting
  /// once this reaches the site count.
  /// </summary>
  private int _sitesAborted;
  private readonly object _redeployLock = new object();

  private readonly IntPtr _proxyPtr;
  private readonly Thread _sdpProxyThread;
  private readonly string _currentPacScript = string.Empty;
  /// <summary>
  /// The last policy PAC script sent to the native proxy, compared so that an identical script is
  /// not sent again.
  /// </summary>
  private string _enforcePacScript = string.Empty;
  /// <summary>
  /// Cleared by Logout(true) so that ConnectSite retry loops and ReconnectSite stop; Redeploy sets
  /// it again.
  /// </summary>
  private bool _keepConnecting = true;
  /// <summary>
  /// Static and replaced by each constructor, because the static ProxyPacUpdated callback uses it.
  /// </summary>
  private static IProxyAutoConfig _proxyAutoConfig;
  private string? _jsonDeployment;
  private string? _p12;
  private string? _ca;
  private string? _ip4;
  private string? _ip6;
  private bool _proxyRunning;

  private const string _debugName = "VPN Proxy Device";
  private const string _dnsPolicyFallbackServer = "169.254.254.169";
  
  /// <summary>
  /// Every native setting and callback is applied before the loop thread starts. The port arguments
  /// give the native proxy a starting port and a port count, for example 3128 and 10.
  /// </summary>
  public ProxyVpnDevice(IProxyAutoConfig? proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
  {
    // Lets native code hand this instance back as an IntPtr; ProxyError receives it but does not
    // use it.
    var selfHandle = System.Runtime.InteropServices.GCHandle.Alloc(this);
    _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
    SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
    SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
    SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
    SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
    // The current log level is passed as an int, and ProxyLog casts it back to LogLevel.
    SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
    SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, System.Runtime.InteropServices.GCHandle.ToIntPtr(selfHandle));
    SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
    _proxyRunning = false;

    _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
    _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

    if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:") &&
        _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
    {
      // Recover from previous crash, restore ProxyAutoConfigUrl setting
      _currentOsProxyConfig.AutoConfigUrl = "";
      _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
      _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
    }
     // Reads the PAC script from the possibly cleared OS config; the native proxy receives it as
     // its current script.
     _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();

    SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

    if (_currentOsProxyConfig.HttpProxy.IsEnabled)
    {
      // An upstream proxy is set only when the HTTP proxy is enabled and exactly one proxy is
      // configured; otherwise no default proxy is given to the native side.
      if (_currentOsProxyConfig.TotalProxies == 1) //As we does not handle Pac file we can only proceed if we have a single proxy
      {
        // Set extenal http proxy, currently only basic http proxy is supported
        Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
        SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
      }
    }

    if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
    {
      // ProxyOverride is ';'-separated, so "*.corp;<local>;10.*" yields the no-proxy patterns
      // "*.corp" and "10.*", and the "<local>" entry is skipped.
      var noProxyOverrides = _currentOsProxyConfig.ProxyOverride.Split(';');
      foreach (var noProxy in noProxyOverrides)
      {
        if (noProxy != "<local>")
        {
          Log.Info("Not using any proxy for hostnames or IPs matching: " + noProxy);
          SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, noProxy);
        }
      }
    }

    Log.Info("Running Evsatix Sdp Proxy");
    // A background thread, so it does not keep the process alive; SdpProxyLoop blocks inside
    // sdp_proxy_run until the loop stops.
    _sdpProxyThread = new Thread(SdpProxyLoop) 
    { 
      IsBackground = true,
    };
    _sdpProxyThread.Start();
  }

  /// <summary>
  /// Cleanup runs only while the loop flag is set: it stops the native loop, waits for the thread
  /// to return, then frees the native proxy.
  /// </summary>
  ~ProxyVpnDevice()
  {
    if (_proxyRunning && _proxyPtr != IntPtr.Zero)
    {
      Log.Info("Stopping SdpProxy Loop Thread.");
      SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
      Log.Info("Waiting for SdpProxy loop thread to stop.");
      _sdpProxyThread.Join();
      SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
      Log.Info("SdpProxy loop thread stopped.");
    }
  }

  public string? Ip6 => _ip6;
  public string? Ip4 => _ip4;
  public bool IsRedeploying => _redeploying;

  /// <summary>
  /// Does nothing; sites are connected by Redeploy through ReconnectSite.
  /// </summary>
  public void Connect()
  {
  }

  /// <summary>
  /// Called by native code with param set to the GCHandle that ConnectSite allocated for the site.
  /// The packet is copied out of native memory into a managed array before the site handles it; the
  /// id is not used.
  /// </summary>
  protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
  {
    var handle = System.Runtime.InteropServices.GCHandle.FromIntPtr(param);
    var site = (VpnProxySite)handle.Target!;
    
    Log.Debug($"Vpn Control Packet Received on site: '{site.Name!}' ControlPacketLen: {len}");

    var managedArray = new byte[len];
    System.Runtime.InteropServices.Marshal.Copy(buf, managedArray, 0, len);
    site.HandleControlPacket(managedArray, len, true);
  }

  /// <summary>
  /// param is the device GCHandle from ConnectSite, and id is the native gateway id. The callback
  /// is ignored during a redeploy and when no registered site has that id, for example after Logout
  /// cleared the map; otherwise the site is marked Down and reconnected.
  /// </summary>
  protected static void VpnProxySiteClose(long id, IntPtr param)
  {
    if (param != IntPtr.Zero)
    {
        var handle = System.Runtime.InteropServices.GCHandle.FromIntPtr(param);
        var device = (ProxyVpnDevice)handle.Target!;
        var site = device.GetProxySiteByVpnId(id);
        if (!device.IsRedeploying && site != null)
        {
          Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
          device.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
          device.ReconnectSite(site);
        }
    }
  }

  protected static void ProxyError(string message, IntPtr param)
  {
    Log.Error(_debugName.CreateCallerLog("Error: " + message));
  }

  /// <summary>
  /// A null message is logged as empty. A level outside LogLevel is logged as a warning that
  /// includes the text.
  /// </summary>
  protected static void ProxyLog(string message, int level)
  {
    switch ((LogLevel)level)
    {
      case LogLevel.Debug:
        Log.Debug(_debugName.CreateCallerLog(message ?? ""));
        break;
      case LogLevel.Dump:
        Log.Dump(_debugName.CreateCallerLog(message ?? ""));
        break;
      case LogLevel.Error:
        Log.Error(_debugName.CreateCallerLog(message ?? ""));
        break;
      case LogLevel.Fatal:
        Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
        break;
      case LogLevel.Info:
        Log.Info(_debugName.CreateCallerLog(message ?? ""));
        break;
      case LogLevel.Trace:
        Log.Trace(_debugName.CreateCallerLog(message ?? ""));
        break;
      case LogLevel.Warn:
        Log.Warn(_debugName.CreateCallerLog(message ?? ""));
        break;
      default:
        Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
        break;
    }
  }

  /// <summary>
  /// An empty URL is ignored. A non-empty one is always remembered, but the OS is switched to it
  /// only while updates are enabled; the override config sets only the PAC URL and its enabled
  /// flag.
  /// </summary>
  protected static void ProxyPacUpdated(string pacurl)
  {
    if (!string.IsNullOrEmpty(pacurl))
    {
      _currentPacUrl = pacurl;
      if (!_proxyPacUpdateDisabled)
      {
        Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);

        var override_config = new OsProxyConfig { AutoConfigUrl = pacurl, IsAutoConfigUrlEnabled = true };
        _proxyAutoConfig.SetOsProxyConfig(override_config);
      }
    }
  }

  public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
  public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
  public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
  
  /// <summary>
  /// Scans linearly by native gateway id and returns null when no registered site matches.
  /// </summary>
  public VpnProxySite? GetProxySiteByVpnId(long id)
  {
    lock (_vpnProxySites)
    {
      foreach (var kv in _vpnProxySites)
      {
        if (kv.Value.ProxySiteId == id)
          return kv.Value;
      }
    }

    return null;
  }

  // ReSharper disable once InconsistentNaming
  public bool WritePacket(byte[] pkt, int len)
  {
    Log.Info("WritePacket: Do Nothing");
    return true;
  }
  
  /// <summary>
  /// Does nothing until a deployment exists. ConvertToSiteStatus can return several entries, and
  /// each one overwrites its key in Statuses. The event is raised inside the lock with the current
  /// IPs, so listeners see the whole status set.
  /// </summary>
  public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
  {
    if (_vpnDeployment == null)
    {
      return;
    }
    Log.Info($"Update Site Status '{site}' - Status: {status}");
    lock (_sites)
    {
      var siteStatus = SiteConfigToDeploy.ConvertToSiteStatus(
          site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode);

      foreach (var newStatus in siteStatus)
      {
        var siteId = newStatus.Key;
        var statusObj = newStatus.Value;

        _sites.Statuses[siteId] = statusObj;
      }

      OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
    }
  }
  
  /// <summary>
  /// Null inputs are logged and ignored, and an identical JSON with the same certificates is
  /// skipped. A deployment that parses equal to the current one only swaps the certificates, which
  /// ConnectSite reads on its next attempt. Anything else is redeployed synchronously, and Redeploy
  /// blocks until a site registers or every site aborts.
  /// </summary>
  public void Deploy(string deploymentJson, string p12, string ca)
  {
    if (deploymentJson == null || p12 == null || ca == null)
    {
      Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
      return;
    }
    
    if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
      return;
  
    var settings = Serializer.ToObject<VpnDeployment>(deploymentJson);
    

    //check if vpn deployment is the same. Renewed certificates are still kept for the next
    //connect.
    if (settings!.Equals(_vpnDeployment))
    {
      _p12 = p12;
      _ca = ca;
      return;
    }

    // Set under the lock that Restart checks, so a concurrent Restart returns early and
    // VpnProxySiteClose skips reconnecting.
    lock (_redeployLock)
      _redeploying = true;
    
    try
    {
      _p12 = p12;
      _ca = ca;
      _jsonDeployment = deploymentJson;
      _vpnDeployment = settings;
      Redeploy();
    }
    catch
    {
      // A deployment that failed is not kept, so deploying it again is not skipped as done.
      _jsonDeployment = null;
      _vpnDeployment = null;
      throw;
    }
    finally
    {
      lock (_redeployLock)
        _redeploying = false;
    }
  }

  public void SendToServer(VpnDriverControlChannelMessageContract contract)
  {
  
    // The redacted copy is used only for the debug log; the site is sent contract.Message,
    // serialized on its own.
    var json = RedactionRegex.Replace(
      Serializer.ToJson(contract), 
      RedactionReplacePattern);

    var res = false;
    // Locks the same Sites list Logout locks, so a send does not overlap site teardown. The
    // entry is read under the lock the connect threads write under; the indexer throws if the
    // site is not registered.
    lock (_vpnDeployment!.Sites)
    {
      VpnProxySite proxyVpnSite;
      lock (_vpnProxySites)
        proxyVpnSite = _vpnProxySites[contract.SiteId];

      Log.Debug(
        $"SendToServer / {proxyVpnSite.Name} : {json}");
      res = proxyVpnSite.SendTo(
        Serializer.ToJson(contract.Message));
    }

    // A failed send is reported to listeners by site id.
    if (!res)
    {
      OnControlChannelErrorReceived?.Invoke(contract.SiteId);
    }
  }

  /// <summary>
  /// Hands a reply from a site to listeners as a parsed JsonNode.
  /// </summary>
  public void SendTo(string site, string msg)
  {
    Log.Debug($"SendTo reply {msg}");
    var node = Serializer.ToObject<JsonNode>(msg);
    OnControlChannelMessageReceived?.Invoke(site, node!);
  }

  /// <summary>
  /// Returns at once if a redeploy is already running. Otherwise a new thread runs Logout(false),
  /// which only logs, waits one second, then runs Redeploy(false), which keeps the existing status
  /// entries. The flag is cleared in finally, even when Redeploy throws.
  /// </summary>
  public void Restart()
  {
    Log.Info("Restarting connection with all sites");
    lock (_redeployLock)
    {
      if (_redeploying)
        return;
      _redeploying = true;
    }

    var redeployThread = new Thread(() =>
    {
      try
      {
        Logout(false);
        Thread.Sleep(1000);
        Redeploy(false);
      }
      finally
      {
        lock (_redeployLock)
          _redeploying = false;
      }
    });
    redeployThread.Start();
  }

  public void Logout(bool undeploy = true)
  {
    Log.Info($"Logout undeploy={undeploy}");

    // The deployment fields are cleared before teardown, so connect threads and SetSiteStatus see
    // no deployment, and _keepConnecting stops retries and reconnects.
    if (undeploy && _vpnDeployment != null)
    {
      var old = _vpnDeployment;
      _vpnDeployment = null;
      _p12 = null;
      _ca = null;
      _jsonDeployment = null;
      _ip4 = null;
      _ip6 = null;
      _keepConnecting = false;

      lock (old.Sites)
      {
        Log.Debug("Sites Logout");
        // Only sites from the old deployment that are already registered are removed: first the
        // native gateway, then a pause, then the site's logout and tunnel close.
        foreach (var conf in old.Sites)
        {
          if(_vpnProxySites.ContainsKey(conf.Name))
          {
            var proxySite = _vpnProxySites[conf.Name];
            if (proxySite != null)
            {
              Log.Info("Unregistering site '" + conf.Name + "' from SdpProxy");
              SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
              Thread.Sleep(500); // wait for sdp_proxy_del_gateway to finish
              proxySite.Logout();
              proxySite.CloseTunnel(true);
            }
          }
        }
      }
      // Statuses are reported as disconnected before they are cleared, so listeners see every site
      // go down.
      MarkAllSitesDown();
      lock (_sites)
      {
        _sites.Statuses.Clear();
        _vpnProxySites.Clear();
      }
      
      // A policy that asks for persistence leaves its PAC URL in the OS; otherwise the settings
      // captured at construction are put back.
      if (old.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(old.ProxyAutoConfigUrl))
      {
        Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + old.ProxyAutoConfigUrl + "'");
        var restore_config = new OsProxyConfig { IsAutoConfigUrlEnabled = true, AutoConfigUrl = old.ProxyAutoConfigUrl };
        _proxyAutoConfig.SetOsProxyConfig(restore_config);
      }
      else
      {
        Log.Info("Restoring OS Proxy Settings.");
        // On Windows software updates you can receive a CTRL_LOGOFF_EVENT,
        // even if the operating system is shutting down. Therefore we don't 
        // resolv to the query the current config once again. The proxy config
        // isn't a part of the boot sequence.
        _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
      }
    }

    Log.Info("Logout finished");
  }

  /// <summary>
  /// Clears host and IP, sets every status to "disconnected" and notifies listeners, all under the
  /// _sites lock.
  /// </summary>
  private void MarkAllSitesDown()
  {
    lock (_sites)
    {
      foreach (var kv in _sites.Statuses)
      {
        kv.Value.Host = null;
        kv.Value.Ip = null;
        kv.Value.Status = "disconnected";
        kv.Value.VpnErrorCode = VpnErrorCode.None;
      }

      OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
    }
  }

  /// <summary>
  /// newSites true rebuilds the status entries from the deployment; Restart passes false to keep
  /// them.
  /// </summary>
  private void Redeploy(bool newSites = true)
  {
    if (_vpnDeployment == null)
    {
      Log.Warn("Deploy nothing");
      return;
    }

    lock (_sites)
    {
      if (newSites)
      {
        _sites.Statuses.Clear();
        foreach (var site in _vpnDeployment.Sites)
        {
          _sites.Statuses[site.Name] = new SiteStatus();
        }
      }
    }

    Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
    
    // Takes the first non-null Ip4 and Ip6 in site order. For example, site A (Ip4 null, Ip6 x)
    // followed by site B (Ip4 y) yields Ip4 y and Ip6 x.
    String? allocateIp4 = null, allocateIp6 = null;

    _keepConnecting = true;
    // Reset under the same lock that ConnectSite uses to increment it.
    lock (_vpnProxySites)
      _sitesAborted = 0;
    
    // Native gateways and routes are reset only if some site was registered, so every site gets a
    // new gateway id below. The old sites' tunnels are closed with them.
    if (_vpnProxySites.Count > 0)
    {
      SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
      lock (_vpnProxySites)
      {
        foreach (var oldSite in _vpnProxySites.Values)
        {
          oldSite.Logout();
          oldSite.CloseTunnel(false);
        }
        _vpnProxySites.Clear();
      }
    }
    
    // Connect all new sites
    foreach (var site in _vpnDeployment.Sites)
    {
      if (allocateIp4 == null)
      {
        allocateIp4 = site.Ip4;
      }
      
      if (allocateIp6 == null)
      {
        allocateIp6 = site.Ip6;
      }
      
      Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

      // ReconnectSite starts the connect thread and returns after a short pause, so the sites
      // connect in parallel.
      var proxySite = new VpnProxySite(site, this);
      ReconnectSite(proxySite);

      _ip4 = allocateIp4;
      _ip6 = allocateIp6;
    }

    Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

    // Keeps PAC callbacks from changing the OS settings until DNS is configured below.
    _proxyPacUpdateDisabled = true;
    var waitForSite = true;
    // Loops while no site is registered. It ends once a ConnectSite thread has added at least one
    // site to _vpnProxySites, or when every site has given up on an unrecoverable error.
    do
    {
      lock (_vpnProxySites)
      {
        // With three sites the loop ends once one registers or all three abort. With zero sites, 0
        // < 0 is false, so it sleeps once and ends.
        waitForSite = _vpnProxySites.Count == 0 && _sitesAborted < _vpnDeployment.Sites.Count;
      }
      Thread.Sleep(500); // wait for one sites to connect
    } while (waitForSite);

    // Configure DNS, needs to be done last after all sites have been configured.

    bool hasSearchDomainServer = false;
    bool hasDefaultServer = false;
    var defaultServers = new List<string>();
    var searchDomains = new List<string>();

    if (_vpnDeployment.DnsServers != null)
    {
      foreach (var dnsaddress in _vpnDeployment.DnsServers)
      {
        // Only IPv4 servers (no ':') are used, and only when an IPv4 address was allocated.
        if (dnsaddress.IndexOf(':') != -1 || _ip4 == null)
        {
          continue;
        }

        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsaddress);
        defaultServers.Add(dnsaddress);
        Log.Info("Default DNS Server: " + dnsaddress);
      }
    }

    if (_vpnDeployment.SearchDomains != null)
    {
      foreach (var domain in _vpnDeployment.SearchDomains)
      {
        var parsedDomain = domain;
        var server = string.Empty;
        // Any entry with this prefix enables the DNS rewriter below, even one that fails to parse.
        // searchDomains keeps the full entry, not the parsed domain.
        if (domain.StartsWith("dns.server."))
        {
          // Example dns.server.10.0.0.2.mydomain.com
          //  or dns.server.2001:999:1:1::1234.mydomain.com
          hasDefaultServer = true;
          var startline = "dns.server.".Length;

          if (domain.IndexOf(':', startline) == -1)
          {
            int i = 0, p = startline;
            while ((i < 4) && ((p = domain.IndexOf('.', p + 1)) != -1))
              i++;
            parsedDomain = domain.Substring(p + 1);
            server = domain.Substring(startline, p - startline);
            searchDomains.Add(domain);
          }
          else
          {
            // IPv6 addresses contain no dots, so the first dot ends the address:
            // dns.server.2001:999:1:1::1234.mydomain.com gives server 2001:999:1:1::1234.
            var p = domain.IndexOf('.', startline); // look for dns server.domain split
            if (p != -1)
            {
              parsedDomain = domain.Substring(p + 1);
              server = domain.Substring(startline, p - startline);

              searchDomains.Add(domain);
            }
            else
            {
              parsedDomain = string.Empty;
              Log.Warn("Invalid DNS Search Domain: " + domain);
            }
          }
        }

        if (parsedDomain != string.Empty)
        {
          // "default" with a server adds that server as a default DNS server rather than a search
          // domain. "nxdomain" is skipped, and plain domains without the prefix become search
          // domains with no server.
          if (parsedDomain == "default" && server != string.Empty)
          {
            Log.Info("Found special DNS domain .default");
            Log.Info("Default DNS Server: " + server);
            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, server);
            defaultServers.Add(server);
            continue;
          }
          else if (parsedDomain == "nxdomain" && server != string.Empty)
          {
            Log.Info("Skipping special DNS domain .nxdomain");
            continue;
          }

          hasSearchDomainServer = true;
          SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, parsedDomain);
          if (server != string.Empty)
          {
            Log.Info("DNS Server " + server + " will be used for Domain: " + parsedDomain);
          }
          else
          {
            Log.Info("DNS Domain " + parsedDomain + " added");
          }
        }
      }
    }

    // The fallback server is added only when no default server was found, at least one search
    // domain was added and IPv4 is allocated.
    if (defaultServers.Count == 0 & hasSearchDomainServer && _ip4 != null)
    {
      Log.Info("No default DNS Server configured. Using fallback DNS Server: " + _dnsPolicyFallbackServer);
      SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
      defaultServers.Add(_dnsPolicyFallbackServer);
    }

    // The rewriter receives the comma-joined default servers and the full dns.server. entries.
    var dnsServersString = string.Join(",", defaultServers);
    var searchDomainsString = string.Join(",", searchDomains);

    // Check if SDP Domain Name Server is configured to activate DNS-rewriter
    if (hasDefaultServer)
    {
      SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServersString, searchDomainsString);
    }

    // Replays the PAC URL held back during setup; if none was reported yet, the empty URL is
    // ignored.
    _proxyPacUpdateDisabled = false;
    ProxyPacUpdated(_currentPacUrl);
    
    // A policy PAC URL has its script fetched and sent to the native proxy only when it differs
    // from the last one sent. Without a policy URL the remembered script is cleared, so a later
    // policy script is sent again.
    if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
    {
      Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
      var config = new OsProxyConfig { IsAutoConfigUrlEnabled = true, AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl };
      var pacScript = config.GetProxyAutoConfigScript();
      Log.Debug("Pac File Content " + pacScript);
      if (_enforcePacScript != pacScript)
      {
        SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacScript);
        _enforcePacScript = pacScript;
      }

    }
    else
    {
      _enforcePacScript = string.Empty;
    }
  }

  /// <summary>
  /// Does nothing after Logout(true). A site that already has a gateway id has its gateway removed
  /// and its tunnel closed first, and its id is reset to -1. Each connect attempt then runs on its
  /// own background thread.
  /// </summary>
  public void ReconnectSite(VpnProxySite site)
  {
    if (!_keepConnecting)
    {
      return;
    }
    
    // FIrst time we set -1
    if (site.ProxySiteId != -1)
    {
      SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
      Thread.Sleep(500); // wait for sdp_proxy_del_gateway to finish
      site.ProxySiteId = -1;
      site.CloseTunnel(true);
      Log.Info("Reconnecting to Site: '" + site.Name + "'");
    }

    var thread = new Thread(() =>
    {
      ConnectSite(site);
    })
    { 
      IsBackground = true,
    };
    thread.Start();
    
    Thread.Sleep(50);
  }

  /// <summary>
  /// Retries until the site connects, an unrecoverable error occurs or _keepConnecting is cleared.
  /// _p12 and _ca are read on each attempt, so certificates renewed by Deploy are used.
  /// </summary>
  private void ConnectSite(VpnProxySite site)
  {
    if (_vpnDeployment == null)
    {
      Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
      return;
    }

    while (_keepConnecting)
    {
      var connectResult = site.Connect(_p12, _ca);
      
      if (connectResult == VpnErrorCode.None)
      {
        Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");

        // The site handle comes back as param to the control-packet callback and the device handle
        // to the close callback; adding the site to the map below is what ends Redeploy's wait.
        var siteHandle = System.Runtime.InteropServices.GCHandle.Alloc(site);
        var selfHandle = System.Runtime.InteropServices.GCHandle.Alloc(this);
        site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
          _proxyPtr,
          site.Name ?? "",
          site.Ip4 ?? "",
          site.Ip6 ?? "",
          site.Tunnel,
          vpnCtrlCallback,
          System.Runtime.InteropServices.GCHandle.ToIntPtr(siteHandle),
          vpnCloseCallback,
          System.Runtime.InteropServices.GCHandle.ToIntPtr(selfHandle));

        Log.Info("Site '" + site.Name + "' registered in SdpProxy");

        lock (_vpnProxySites)
        {
          _vpnProxySites[site.Name] = site;
        }

        Log.Info("Registering routes for '" + site.Name + "'");
        foreach (var route in site.Routes)
        {
          var split = route.Split('/');
          if ((split[0].IndexOf(':') == -1 && site.Ip4 != null) ||
              (split[0].IndexOf(':') != -1 && site.Ip6 != null))
          {
            AddSiteRoute(site.ProxySiteId, route);
            Log.Debug("Site '" + site.Name + "' Static route: " + route);
          }
        }

        foreach (var route in site.ExcludedRoutes)
        {
          var split = route.Split('/');
          if ((split[0].IndexOf(':') == -1 && site.Ip4 != null) ||
              (split[0].IndexOf(':') != -1 && site.Ip6 != null))
          {
            AddSiteExcludedRoute(site.ProxySiteId, route);
            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
          }
        }
        
        foreach (var route in site.DynamicRoutes)
        {
          var split = route.Split('/');
          if ((split[0].IndexOf(':') == -1 && site.Ip4 != null) ||
              (split[0].IndexOf(':') != -1 && site.Ip6 != null))
          {
            AddSiteRoute(site.ProxySiteId, route);
            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
          }
        }
        break;
      }

      // Certificate, server-name and CRL errors count the site as aborted and end this thread; any
      // other error retries after two seconds.
      switch (connectResult)
      {
        case VpnErrorCode.BadClientCertificate:
        case VpnErrorCode.BadServerCertificate:
        case VpnErrorCode.BadCACertificate:
        case VpnErrorCode.ServerNameError:
        case VpnErrorCode.CrlMissing:
        case VpnErrorCode.CrlCertRevoked:
          Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
          // Can't proceed with deploy
          lock (_vpnProxySites)
            _sitesAborted++;
          return;
        default:
          Thread.Sleep(2000); // Wait before try again
          break;
      }
    }
  }

  public void AddSiteRoute(long siteId, string routeIp4)
  {
    if (_proxyPtr != IntPtr.Zero)
    {
      var ip = routeIp4.Split('/');
      Log.Debug($"Adding route {routeIp4} through site {siteId}");
      SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, ip[0], ip[1], siteId);
    }
  }

  /// <summary>
  /// Same split as AddSiteRoute, but the route is registered as excluded for the site.
  /// </summary>
  public void AddSiteExcludedRoute(long siteId, string routeIp4)
  {
    if (_proxyPtr != IntPtr.Zero)
    {
      var ip = routeIp4.Split('/');
      Log.Debug($"Adding Excluded route {routeIp4} through site {siteId}");
      SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, ip[0], ip[1], siteId);
    }
  }

  /// <summary>
  /// Removes a route added by AddSiteRoute, using the same address/prefix split.
  /// </summary>
  public void RemoveSiteRoute(long siteId, string routeIp4)
  {
    if (_proxyPtr != IntPtr.Zero)
    {
      var ip = routeIp4.Split('/');
      Log.Debug($"Removing route {routeIp4} from site {siteId}");
      SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, ip[0], ip[1], siteId);
    }
  }

  /// <summary>
  /// Removes an excluded route, using the same address/prefix split.
  /// </summary>
  public void RemoveSiteExcludedRoute(long siteId, string routeIp4)
  {
    if (_proxyPtr != IntPtr.Zero)
    {
      var ip = routeIp4.Split('/');
      Log.Debug($"Removing Excluded route {routeIp4} from site {siteId}");
      SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, ip[0], ip[1], siteId);
    }
  }

  /// <summary>
  /// Runs on the loop thread and blocks in sdp_proxy_run. A nonzero result throws on that thread,
  /// which nothing in this class catches; a normal return clears the running flag.
  /// </summary>
  private void SdpProxyLoop()
  {
    _proxyRunning = true;
    if (_proxyPtr != IntPtr.Zero)
    {
      if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
      {
        throw new ApplicationException("SdpProxy Aborted!");
      }
    }
    _proxyRunning = false;
  }
}
