/*
 * Implements IDeviceScriptHandler without touching the disk. It reports no scripts as present or
 * needing download, completes saving at once and returns an empty string as script output without
 * running anything.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullDeviceScriptHandler : IDeviceScriptHandler
    {
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            scriptsAlreadyExist = new Dictionary<string, string>();
            return new Dictionary<string, string>();
        }

        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            return Task.FromResult(true);
        }

        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout, CancellationToken token)
        {
            // Returns an empty string, whereas DeviceScriptHandler returns null when a script
            // cannot be run.
            return Task.FromResult("");
        }
    }
}
