using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Version = Shared.Utility.Version.ApplicationVersion;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Device facts of the machine the client runs on, read through .NET. The device id is made once
    /// and kept in the given file, so it stays the same across restarts. This machine has no custom
    /// claims; the firewall, which .NET cannot tell, is answered as NullSystemInformationProvider answers it.
    /// </summary>
    public class MachineSystemInformationProvider : ISystemInformationProvider
    {
        private readonly NullSystemInformationProvider _nullProvider = new();
        private readonly string _family = PlatformInformation.DetectOs().ToString().ToLowerInvariant();

        public MachineSystemInformationProvider(string deviceIdPath)
        {
            if (!File.Exists(deviceIdPath))
            {
                FileSecureStorage.WriteOwnerOnly(deviceIdPath, Guid.NewGuid().ToString());
            }

            DeviceInfo = new DeviceInfo
            {
                DeviceId = File.ReadAllText(deviceIdPath).Trim(),
                MachineName = Environment.MachineName,
                Platform = _family
            };
        }

        public DeviceInfo DeviceInfo { get; }

        public Os OsInformation => new Os(RuntimeInformation.OSDescription, _family, Environment.OSVersion.Version.ToString(),
            "desktop", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), DeviceInfo.MachineName);

        public bool IsAdmin()
        {
            return Environment.IsPrivilegedProcess;
        }

        public string GetClientVersion()
        {
            return Version.Current().Version;
        }

        /// <summary>
        /// The current culture in the form "en_us"; the invariant culture gives "".
        /// </summary>
        public string GetLocale()
        {
            return CultureInfo.CurrentCulture.Name.Replace('-', '_').ToLowerInvariant();
        }

        public ComparableDictionary GetCustomClaims()
        {
            return new ComparableDictionary(new Dictionary<string, object>());
        }

        public ComparableList GetMacAddresses()
        {
            return MacAddresses(NetworkInterface.GetAllNetworkInterfaces());
        }

        public ComparableList GetFilteredMacAddresses()
        {
            return MacAddresses(GetFilteredNetworkInterfaces());
        }

        /// <summary>
        /// Every interface but loopback, tunnels and those of unknown type (a tun device, such as a
        /// VPN's own, is one).
        /// </summary>
        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(networkInterface => networkInterface.NetworkInterfaceType
                is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel or NetworkInterfaceType.Unknown));
        }

        public IEnumerable<string> GetDnsSuffixes()
        {
            return GetFilteredNetworkInterfaces().Select(networkInterface => networkInterface.GetIPProperties().DnsSuffix);
        }

        public bool IsFirewallEnabled()
        {
            return _nullProvider.IsFirewallEnabled();
        }

        /// <summary>
        /// "02:fc:00:00:00:01" for each interface with a hardware address that is not all zeros.
        /// </summary>
        private static ComparableList MacAddresses(IEnumerable<NetworkInterface> networkInterfaces)
        {
            return new ComparableList(networkInterfaces
                .Select(networkInterface => networkInterface.GetPhysicalAddress().GetAddressBytes())
                .Where(bytes => bytes.Any(b => b != 0))
                .Select(bytes => BitConverter.ToString(bytes).Replace('-', ':').ToLowerInvariant())
                .Distinct());
        }
    }
}
