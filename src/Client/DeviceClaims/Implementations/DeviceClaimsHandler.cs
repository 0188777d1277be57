using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Builds the device claims token from the system information, the managed app config and the
    /// controller's on-demand claims (runScript claims run the verified device scripts). A new token
    /// is announced only when the claims differ from the last ones.
    /// </summary>
    public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
    {
        /// <summary>
        /// Claims run one after another under the update lock, so each runScript claim can add up
        /// to 30000 ms (30 s), and three timed-out scripts add 90 s.
        /// </summary>
        private const int ScriptTimeoutMillis = 30000;

        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _onDemandClaimProvider;
        private readonly IDeviceScriptHandler _deviceScriptHandler;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// Serialises updates so that comparing with _claims and replacing the token happen for one
        /// update at a time.
        /// </summary>
        private readonly SemaphoreSlim _updateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The claims behind the current token, kept so that an unchanged set is not announced
        /// again.
        /// </summary>
        private ComparableDictionary _claims;

        public DeviceClaimsHandler(ISystemInformationProvider systemInformationProvider,
            IOnDemandClaimProvider onDemandClaimProvider, IDeviceScriptHandler deviceScriptHandler,
            ISettingsManager settingsManager)
        {
            _systemInformationProvider = systemInformationProvider;
            _onDemandClaimProvider = onDemandClaimProvider;
            _deviceScriptHandler = deviceScriptHandler;
            _settingsManager = settingsManager;
        }

        public DeviceClaimsToken DeviceClaimsToken { get; private set; }

        public event Action<DeviceClaimsToken> DeviceClaimsUpdated;

        /// <summary>
        /// Rebuilds every claim on each call, and null lists count as empty. The event fires only
        /// when the claims changed.
        /// </summary>
        public async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            DeviceClaimsToken updated;
            await _updateLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var claims = SystemClaims();
                var scripts = await PrepareScriptsAsync(deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                    downloadFunction).ConfigureAwait(false);
                var onDemand = new ComparableDictionary(new Dictionary<string, object>());
                foreach (var claim in onDemandClaims ?? new List<OnDemandClaimContract>())
                {
                    // Claims are keyed by Name, then Command, then an empty string, so duplicate
                    // keys keep only the last claim's value.
                    onDemand[claim.Name ?? claim.Command ?? ""] = await EvaluateAsync(claim, scripts).ConfigureAwait(false);
                }

                claims["onDemand"] = onDemand;
                // While there is no token, as at first or after CleanUp, the claims always produce
                // a new token even if they equal _claims.
                if (DeviceClaimsToken != null && claims.Equals(_claims))
                {
                    Log.Debug("Device claims unchanged.");
                    return;
                }

                _claims = claims;
                // Set under the lock together with _claims so the two stay in step.
                updated = DeviceClaimsToken = new DeviceClaimsToken(claims);
                Log.Info($"Device claims updated: {string.Join(", ", claims.Keys)}; on-demand: {string.Join(", ", onDemand.Keys)}");
            }
            finally
            {
                _updateLock.Release();
            }

            // Raised after the lock is released, so a subscriber that starts another update does
            // not wait behind this one.
            DeviceClaimsUpdated?.Invoke(updated);
        }

        /// <summary>
        /// Missing OS or device info gives null values rather than missing keys, so the key set
        /// stays the same between updates.
        /// </summary>
        private ComparableDictionary SystemClaims()
        {
            var os = _systemInformationProvider.OsInformation;
            var deviceInfo = _systemInformationProvider.DeviceInfo;
            return new ComparableDictionary(new Dictionary<string, object>
            {
                ["os"] = new ComparableDictionary(new Dictionary<string, object>
                {
                    ["name"] = os?.Name, ["family"] = os?.Family, ["version"] = os?.Version,
                    ["deviceType"] = os?.DeviceType, ["architecture"] = os?.Architecture, ["machineName"] = os?.MachineName
                }),
                ["deviceId"] = deviceInfo?.DeviceId,
                ["machineName"] = deviceInfo?.MachineName,
                ["platform"] = deviceInfo?.Platform,
                ["clientVersion"] = _systemInformationProvider.GetClientVersion(),
                ["locale"] = _systemInformationProvider.GetLocale(),
                ["isAdmin"] = _systemInformationProvider.IsAdmin(),
                ["firewallEnabled"] = _systemInformationProvider.IsFirewallEnabled(),
                ["macAddresses"] = _systemInformationProvider.GetFilteredMacAddresses(),
                ["custom"] = _systemInformationProvider.GetCustomClaims(),
                ["managedAppConfig"] = new ComparableDictionary(_settingsManager.ManagedAppConfigDeviceClaims())
            });
        }

        /// <summary>
        /// Returns script name to local path for every script whose file matches the controller's
        /// SHA-256, downloading (with the given function) and saving those missing or changed.
        /// </summary>
        private async Task<Dictionary<string, string>> PrepareScriptsAsync(List<DeviceScriptChecksumContract> checksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // The locks of the previous update are released; this update's stay until the next one.
            _deviceScriptHandler.CleanUp();
            // Here no script is checked, and every runScript claim evaluates to null. CleanUp
            // above has already run, so the earlier locks are released anyway.
            if (checksums.Count == 0 || _settingsManager.AreScriptsDisabled)
            {
                return new Dictionary<string, string>();
            }

            var verified = new Dictionary<string, string>();
            try
            {
                var toDownload = _deviceScriptHandler.CheckScripts(checksums, out verified);
                if (toDownload.Count > 0)
                {
                    Log.Info($"Downloading device scripts: {string.Join(", ", toDownload.Keys)}");
                    // The download function is synchronous, so it runs on the thread pool instead
                    // of blocking this call.
                    await _deviceScriptHandler.SaveScriptsAsync(Task.Run(() => downloadFunction(toDownload.Keys.ToList())))
                        .ConfigureAwait(false);
                    // Downloaded files are kept only when they match the checksums too.
                    _deviceScriptHandler.CheckScripts(checksums.Where(c => toDownload.ContainsKey(c.Name)).ToList(),
                        out var downloaded);
                    foreach (var script in downloaded)
                    {
                        verified[script.Key] = script.Value;
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is logged, not rethrown, so the update still builds a token, and any
                // script missing from the result makes its runScript claim null.
                Log.Warn($"Device scripts could not be prepared: {e.GetBaseException().Message}");
            }

            return verified;
        }

        /// <summary>
        /// Commands match exactly (as ControllerFetcher's runScript filter does); Args[0] is the
        /// path, process, service, registry path or script name. A failing claim has the value null.
        /// </summary>
        private async Task<object> EvaluateAsync(OnDemandClaimContract claim, Dictionary<string, string> scripts)
        {
            // Without Args, arg is null, and that null goes to the provider.
            var args = claim.Args ?? new List<string>();
            var arg = args.FirstOrDefault();
            try
            {
                switch (claim.Command)
                {
                    case "fileSize": return _onDemandClaimProvider.FileSize(arg);
                    case "fileExists": return _onDemandClaimProvider.FileExists(arg);
                    case "fileCreated": return _onDemandClaimProvider.FileCreated(arg);
                    case "fileUpdated": return _onDemandClaimProvider.FileUpdated(arg);
                    case "fileVersion": return _onDemandClaimProvider.FileVersion(arg);
                    case "fileSha512": return _onDemandClaimProvider.FileSHA512(arg);
                    case "processRunning": return _onDemandClaimProvider.ProcessRunning(arg);
                    case "processList": return _onDemandClaimProvider.ProcessList();
                    case "serviceRunning": return _onDemandClaimProvider.ServiceRunning(arg);
                    case "serviceList": return _onDemandClaimProvider.ServiceList();
                    case "regExists": return _onDemandClaimProvider.RegExists(arg);
                    case "regQuery": return _onDemandClaimProvider.RegQuery(arg);
                    case "runScript":
                        // Only scripts verified in this update can run, and the name must equal a
                        // key exactly.
                        if (arg == null || !scripts.TryGetValue(arg, out var path))
                        {
                            Log.Warn($"On-demand claim '{claim.Name}': device script '{arg}' is not available.");
                            return null;
                        }

                        // The remaining args are joined with single spaces, so ["s", "-a", "1"]
                        // passes "-a 1". The path is already known, hence the completed task.
                        return await _deviceScriptHandler.RunDeviceScriptAsync(Task.FromResult(path),
                            string.Join(" ", args.Skip(1)), ScriptTimeoutMillis, CancellationToken.None).ConfigureAwait(false);
                    // An unknown command yields null instead of failing the whole update.
                    default:
                        Log.Warn($"On-demand claim '{claim.Name}' has an unknown command '{claim.Command}'.");
                        return null;
                }
            }
            catch (Exception e)
            {
                // A provider exception becomes null, so one failing claim does not stop the
                // others.
                Log.Warn($"On-demand claim '{claim.Name}' ({claim.Command}) failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Releases the device scripts and forgets the token (the session is over).
        /// </summary>
        public void CleanUp()
        {
            _deviceScriptHandler.CleanUp();
            // Clearing the token makes the next update announce a token even when the claims are
            // unchanged.
            DeviceClaimsToken = null;
            _claims = null;
        }
    }
}
