/*
 * Describes a client running in a web browser. Locale, OS name, device id and browser details stay
 * unset until SetWebInformation supplies them; after that OsInformation, GetLocale and
 * GetCustomClaims report them. MAC addresses, network interfaces and DNS suffixes are empty, and
 * admin and firewall checks return false. The client version comes from ApplicationVersion.
 * GetLogPaths names two subfolders of the log directory passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Version = Shared.Utility.Version.ApplicationVersion;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class WebSystemInformationProvider : ISystemInformationProvider
    {
        private string _logDirectory;
        private string _locale;
        private string _osName;
        private BrowserInformation _browser;

        public WebSystemInformationProvider(string logDirectory)
        {
            _logDirectory = logDirectory;
            // DeviceInfo is created once and changed in place by SetWebInformation, so DeviceId
            // stays null until that call.
            DeviceInfo = new DeviceInfo
            {
                MachineName = Environment.MachineName,
                Platform = "web"
            };
        }

        public DeviceInfo DeviceInfo { get; }

        public Os OsInformation
        {
            get
            {
                var osFamily = ParseFamily(_osName);
                // Before SetWebInformation, _osName is null, so the family is "" and the device
                // type is null.
                return new Os(_osName, osFamily, "unknown", _browser?.DeviceType, "unknown", DeviceInfo.MachineName);
            }
        }

        public ComparableList GetMacAddresses()
        {
            return new ComparableList();
        }

        public ComparableList GetFilteredMacAddresses()
        {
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

        public string GetClientVersion()
        {
            return Version.Current().Version;
        }

        public ComparableDictionary GetCustomClaims()
        {
            return new ComparableDictionary(new Dictionary<string, object>
            {
                { "browser", _browser }
            });
        }

        /// <summary>
        /// Examples: "Ubuntu" gives "linux", "macOS Sonoma" gives "macOS", "Windows 11" gives
        /// "windows", "ChromeOS" falls through as "chromeos", and null gives "".
        /// </summary>
        private static string ParseFamily(string osName)
        {
            var osNameLower = osName?.ToLower();
            if (osNameLower is null)
            {
                return "";
            }

            // Only these three distribution names count as linux; "Debian" is returned as
            // "debian".
            if (osNameLower.Contains("ubuntu") || osNameLower.Contains("fedora") || osNameLower.Contains("centos"))
            {
                return "linux";
            }

            if (osNameLower.Contains("macos"))
            {
                return "macOS";
            }

            return osNameLower.Contains("windows") ? "windows" : osNameLower;
        }

        public string GetLocale()
        {
            return _locale;
        }

        public bool IsAdmin()
        {
            return false;
        }

        public bool IsFirewallEnabled()
        {
            return false;
        }

        public void SetWebInformation(string locale, string osName, string deviceId, object browser)
        {
            // A null locale throws here before any field is set.
            _locale = locale.ToLower();
            _osName = osName;
            DeviceInfo.DeviceId = deviceId;
            // A direct cast: a non-null object of another type throws InvalidCastException, while
            // null skips the log below.
            _browser = (BrowserInformation)browser;

            if (_browser != null)
            {
                // Plugins?.Length prints nothing when the plugin array is null.
                Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                         $"Web Engine: {_browser.Engine}, " +
                         $"TimeZone: {_browser.TimeZone}, " +
                         $"DeviceType: {_browser.DeviceType}, " +
                         $"CPUArch: {_browser.CpuArch}, " +
                         $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                         $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                         $"Nr. of Plugins: {_browser.Plugins?.Length}");
            }
        }

        public IEnumerable<(string path, string name)> GetLogPaths()
        {
            // Path.Combine throws ArgumentNullException if the constructor was given a null log
            // directory.
            return
            [
                (Path.Combine(_logDirectory, "application"), "application"),
                (Path.Combine(_logDirectory, "driver"), "driver")
            ];
        }
    }
}
