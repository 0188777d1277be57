/*
 * Watches the device's network on a timer and reports two things through events: changes in the
 * set of usable adapter addresses, and whether a trusted DNS suffix is present. Initialize takes
 * the first address snapshot and subscribes to OS address-change notifications, whose handler
 * calls ResetTimeout. Process is called repeatedly with the current time and does its work only
 * once the retry timer has expired. It then re-reads the addresses, compares them with the stored
 * set and restarts the timer. After that it raises OnSuspend or OnResume when the trusted-network
 * state flips. Initialize must run before Process, because the stored address set stays null until
 * then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;
    /// <summary>
    /// Decides how often Process runs a full check; it is built from NetworkCheckFrequency and
    /// restarted after each check.
    /// </summary>
    private readonly RetryTimer _checkDeviceNetworkRetryTimer;

    /// <summary>
    /// True after this class has raised OnSuspend and before it raises OnResume; the
    /// trusted-network events fire only when this flag flips.
    /// </summary>
    private bool _suspended;
    /// <summary>
    /// Last accepted snapshot of (lowercased adapter description, address text) pairs; set by
    /// Initialize and replaced only by a non-empty snapshot that differs.
    /// </summary>
    private HashSet<(string, string)> _adapterIps;
    /// <summary>
    /// Static, so the last warned DNS error is shared by all instances; it is used to warn once per
    /// distinct message.
    /// </summary>
    private static string _loggedErrorMessage;
    private const int NetworkCheckFrequency = 30;

    private NetworkChangeSubscription _networkChangeSubscription;

    public DeviceNetworkLogic(
        ITokenProvider tokenProvider,
        SiteStatusProvider siteStatusProvider,
        ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;
        _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
    }

    public event Suspend OnSuspend;
    public event Resume OnResume;
    public event IpAddressChange OnIpAddressChange;

    public void Initialize()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");

        _networkChangeSubscription = new NetworkChangeSubscription(() => ResetTimeout());
    }

    /// <summary>
    /// Builds the set of usable addresses from the provider's filtered interfaces and skips
    /// adapters that are not Up; any exception logs a warning and yields an empty set.
    /// </summary>
    private HashSet<(string, string)> GetValidAdapterIps()
    {
        try
        {
            var ipAddressAndAdapter = new HashSet<(string, string)>();
            foreach (NetworkInterface networkInterface in _systemInformationProvider.GetFilteredNetworkInterfaces())
            {
                Log.Debug($"Checking adapter {networkInterface.Name}.");

                var adapterName = networkInterface.Description.ToLower();
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                    continue;
                }

                foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug(
                        $"Processing address {address.Address} for adapter {networkInterface.Name}.");

                    var byteAddress = address.Address.GetAddressBytes();
                    var stringAddress = address.Address.ToString();
                    // A continue inside this switch skips to the next address without adding it;
                    // break only leaves the switch and reaches the Add below.
                    switch (address.Address.AddressFamily)
                    {
                        case AddressFamily.InterNetwork:
                            {
                                if (stringAddress.StartsWith("0.") || stringAddress.StartsWith("127.") || stringAddress.StartsWith("169.254.") || stringAddress == "255.255.255.255")
                                {
                                    // Address not valid
                                    continue;
                                }

                                // Ipv4 multicast range 224.0.0.0 - 239.255.255.255
                                var isMulticast = (byteAddress[0] & 0xF0) == 0xE0;
                                // Example: 224.x has first byte 0xE0 and 239.x has 0xEF, and both
                                // mask to 0xE0; 240.x masks to 0xF0 and is kept.
                                if(isMulticast)
                                {
                                    continue;
                                }
                                break;
                            }
                        // The link-local test matches fe80 through febf: for fe80 the second byte
                        // 0x80 masked with 0xC0 gives 0x80, while fec0 gives 0xC0 and the address
                        // is kept.
                        case AddressFamily.InterNetworkV6:
                            {
                                // Ipv6 localhost etc.
                                if (byteAddress.All(x => x == 0) ||
                                    stringAddress == "::1" ||
                                    // Link Local
                                    (byteAddress[0] == 0xFE && (byteAddress[1] & 0xC0) == 0x80) ||
                                    stringAddress.StartsWith("2001::"))
                                {
                                    continue;
                                }
                                break;
                            }
                        // Any address family other than IPv4 and IPv6 is dropped.
                        default:
                            {
                                continue;
                            }
                    }

                    // Duplicate pairs collapse in the set; the same address on two adapters stays
                    // as two entries because the descriptions differ.
                    ipAddressAndAdapter.Add((adapterName, stringAddress));
                }
            }

            return ipAddressAndAdapter;
        }
        catch (Exception e)
        {
            Log.Warn($"GetValidAdapterIps exception: {e}");
        }

        return new HashSet<(string, string)>();
    }
    
    public void Process(Time currentTime)
    {
        // Skips all work while the site status reports suspended but this class has not raised
        // OnSuspend; once _suspended is true, checks continue so a later check can raise OnResume.
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        var adapterIps = GetValidAdapterIps();
        // An empty snapshot, including the one returned after an exception, never replaces the
        // stored set, so a brief loss of all addresses raises no change event; SetEquals ignores
        // order.
        if (adapterIps.Any() && !_adapterIps.SetEquals(adapterIps))
        {
            Log.Info(
                $"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                $"After: {string.Join(", ", adapterIps)}");
            _adapterIps = adapterIps;
            OnIpAddressChange?.Invoke();
        }

        // The timer restarts only after a check has actually run, so the next full check is a full
        // period later.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime);

        // Without authorization data the suffix is null, and it is passed unchanged to the
        // matching helper.
        var trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");
        // When suspended is true we should stop logging the IP and DNS suffixes
        // discovered on the device.
        bool shouldWeLog = !_suspended;
        // OnSuspend and OnResume fire only on a transition; when the same result repeats in the
        // current state, the method returns without an event.
        if (IsDnsSuffixPresent(trustedDnsSuffix, shouldWeLog))
        {
            if (_suspended)
            {
                return;
            }

            Log.Info("Running on a trusted network. Suspending.");
            OnSuspend?.Invoke();
            _suspended = true;
        }
        else
        {
            if (!_suspended)
            {
                return;
            }

            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    /// <summary>
    /// Any exception counts as no trusted suffix, so a failing lookup while suspended leads Process
    /// to resume.
    /// </summary>
    private bool IsDnsSuffixPresent(string trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            HashSet<string> dnsSuffixes = _systemInformationProvider.GetFilteredDnsSuffixes();
            return dnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception e)
        {
            //This can happen when no network is active on the device so it's expected that it
            //will happen a little much and could crash the service
            var error =
                $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {e.Message}";
            // Warns only when the message differs from the last warned one; repeats of the same
            // message go to Debug, and both paths return false.
            if (error != _loggedErrorMessage)
            {
                _loggedErrorMessage = error;
                Log.Warn(error);
                return false;
            }

            Log.Debug(error);
        }

        return false;
    }
    /// <summary>
    /// Resets the check timer, then adds a buffer of 3 unless addSeconds is given; the
    /// network-change handler set up in Initialize also calls this.
    /// </summary>
    public void ResetTimeout(int? addSeconds = null)
    {
        _checkDeviceNetworkRetryTimer.Reset();
        // The buffer (3 unless given) is added after the reset, which gives the network a short time to settle
        // before the check.
        _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(addSeconds ?? 3);
    }
    /// <summary>
    /// Removes the OS address-change subscription; the null check makes this a no-op if Initialize
    /// never ran.
    /// </summary>
    public void Dispose()
    {
        _networkChangeSubscription?.Dispose();
    }
}
