/*
 * Holds an application name and version. Current uses the assigned VersionFetcher when there is
 * one; otherwise it reads the entry assembly's full name and informational version, and falls back
 * to fixed values when there is no entry assembly.
 */
using System.Reflection;

namespace Shared.Utility.Version
{
    public class ApplicationVersion
    {
        public ApplicationVersion(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public static IAppVersionFetcher VersionFetcher { get; set; }

        public override string ToString()
        {
            return $@"{Name} {Version}";
        }

        public static ApplicationVersion Current()
        {
            if (VersionFetcher != null)
            {
                return VersionFetcher.Version();
            }

            var appInfo = Assembly.GetEntryAssembly();

            if (appInfo == null)
            {
                return new ApplicationVersion("Evsatix SDP Service", "0.0.0");
            }

            var name = appInfo.FullName;
            // Version is null when the assembly has no informational version attribute.
            var version = appInfo.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return new ApplicationVersion(name, version);
        }
    }
}
