using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        Os OsInformation { get; }
        DeviceInfo DeviceInfo { get; }
        bool IsAdmin();
        string GetClientVersion();
        string GetLocale();
        ComparableDictionary GetCustomClaims();
        ComparableList GetMacAddresses();
        ComparableList GetFilteredMacAddresses();
        IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();
        IEnumerable<string> GetDnsSuffixes();
        bool IsFirewallEnabled();

        /// <summary>
        /// The browser's facts for a web client; a desktop provider has none to take.
        /// </summary>
        void SetWebInformation(string locale, string osName, string deviceId, object browser) { }

        /// <summary>
        /// The device's DNS suffixes without blanks, compared case-insensitively.
        /// </summary>
        HashSet<string> GetFilteredDnsSuffixes() =>
            GetDnsSuffixes().Where(suffix => !string.IsNullOrWhiteSpace(suffix)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
