using System.Runtime.InteropServices;

namespace Shared.Debug
{
    public static class PlatformInformation
    {
        public static OperatingSystem DetectOs()
        {
            if (System.OperatingSystem.IsWindows())
            {
                return OperatingSystem.Windows;
            }

            return System.OperatingSystem.IsMacOS() ? OperatingSystem.MacOs : OperatingSystem.Linux;
        }

        /// <summary>
        /// The OS kind and the runtime's description of it, e.g. "Linux (Ubuntu 24.04.1 LTS)".
        /// </summary>
        public static string PrintOs()
        {
            return $"{DetectOs()} ({RuntimeInformation.OSDescription})";
        }
    }
}
