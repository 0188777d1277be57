namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// The operating system facts a system information provider reports.
    /// </summary>
    public class Os
    {
        /// <summary>
        /// Immutable. DeviceClaimsHandler nests every value under the "os" claim, and a machine
        /// name is also reported separately from DeviceInfo.
        /// </summary>
        public Os(string name, string family, string version, string deviceType, string architecture, string machineName)
        {
            Name = name;
            Family = family;
            Version = version;
            DeviceType = deviceType;
            Architecture = architecture;
            MachineName = machineName;
        }

        public string Name { get; }
        public string Family { get; }
        public string Version { get; }
        public string DeviceType { get; }
        public string Architecture { get; }
        public string MachineName { get; }
    }
}
