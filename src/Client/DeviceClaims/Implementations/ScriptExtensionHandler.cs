/*
 * Base class for launchers chosen by file extension: DeviceScriptHandler finds a handler by
 * Extension and uses its ProcessStartInfo to run the script.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations
{
    public abstract class ScriptExtensionHandler
    {
        /// <summary>
        /// Matched against the lowercased Path.GetExtension value, so it must include the dot.
        /// </summary>
        public readonly string Extension;

        protected ScriptExtensionHandler(string extension)
        {
            Extension = extension;
        }

        public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);
    }
}
