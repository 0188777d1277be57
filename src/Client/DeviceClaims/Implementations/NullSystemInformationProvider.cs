/*
 * Answers every system query with fixed values: no admin rights, version "1.0", locale "en_us",
 * one custom claim, and no MAC addresses, network interfaces or DNS suffixes. Only the device id
 * varies, as a new GUID per instance that stays the same for the life of that instance.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        /// <summary>
        /// Builds a new Os on each read; the name and family both come from PrintOs, and the
        /// machine name comes from DeviceInfo, where it is null.
        /// </summary>
        public Os OsInformation => new Os(
            PlatformInformation.PrintOs(),
            PlatformInformation.PrintOs(),
            "x",
            "desktop",
            "x64",
            DeviceInfo.MachineName
        );


        private readonly string _deviceId = System.Guid.NewGuid().ToString();

        /// <summary>
        /// Each read returns a new DeviceInfo with the same _deviceId, so changes made to a
        /// returned object are not kept.
        /// </summary>
        public DeviceInfo DeviceInfo => new DeviceInfo
        {
            DeviceId = _deviceId,
            MachineName = null,
            Platform = "all"
        };

        public bool IsAdmin()
        {
            return false;
        }

        public string GetClientVersion()
        {
            return "1.0";
        }

        public string GetLocale()
        {
            return "en_us";
        }

        public ComparableDictionary GetCustomClaims()
        {
            return new ComparableDictionary(new Dictionary<string, object>
            {
                { "custom", "custom1" }
            });
        }

        public ComparableList GetMacAddresses()
        {
            return new ComparableList();
        }

        public ComparableList GetFilteredMacAddresses()
        {
            // The filtered list is the same empty list as the unfiltered one.
            return GetMacAddresses();
        }

        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
        {
            return [];
        }

        public IEnumerable<string> GetDnsSuffixes()
        {
            return [];
        }

        public bool IsFirewallEnabled()
        {
            return false;
        }
    }
}
