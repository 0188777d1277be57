/*
 * Builds the client's object graph once from a data directory: file-backed settings, secure
 * storage and configurator, a system information provider, setup, the status provider, the VPN
 * driver and the session logic around them. One SessionCollection instance is shared by setup, the
 * status provider, the session logic factory and the collection logic, so all of them see the same
 * sessions. The status provider is built before the session collection logic and only receives it
 * afterwards through its property. Profiles are loaded last, once everything is wired. Each
 * CreateBusinessLogic call wraps the same collection logic and status provider.
 */
using System;
using System.IO;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Proxy;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the client's parts once, in the data directory, and joins them; the start takes what
/// it needs from the properties and CreateBusinessLogic.
/// </summary>
public class LogicFactory
{
    /// <summary>
    /// These are the accepted values of the driver argument, matched exactly by CreateVpnDriver.
    /// </summary>
    public const string ProxyDriver = "proxy";
    public const string ServiceDriver = "service";

    private readonly SessionCollection _sessionCollection = new();
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly FileSecureStorage _secureStorage;

    /// <param name="dataDirectory">Holds the settings, the secure storage, the device id, the logs and the sockets.</param>
    /// <param name="clientType">Web makes a web client (web system information, stored-settings blob).</param>
    /// <param name="driver">"proxy" (ProxyVpnDriver) or "service" (the VPN driver service on DIR/driver.sock).</param>
    public LogicFactory(string dataDirectory, ClientType clientType, string driver)
    {
        // Made absolute first so every file path below, and the logged location, stays fixed even
        // if the working directory changes later.
        dataDirectory = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(dataDirectory);
        var logsDirectory = Path.Combine(dataDirectory, "logs");
        Directory.CreateDirectory(logsDirectory);
        var isWeb = clientType == ClientType.Web;

        var settingsManager = new FileSettingsManager(Path.Combine(dataDirectory, "settings.json"), isWeb,
            Path.Combine(dataDirectory, "scripts"));
        _secureStorage = new FileSecureStorage(Path.Combine(dataDirectory, "secure-storage.json"), settingsManager);
        SettingsManager = settingsManager;
        ConfiguratorManager = new FileConfiguratorManager(Path.Combine(dataDirectory, "configurator.json"), settingsManager,
            _secureStorage);
        // A web client keeps its system information beside the logs; any other client type uses
        // the machine provider with its device id file.
        ISystemInformationProvider systemInformationProvider = isWeb
            ? new WebSystemInformationProvider(logsDirectory)
            : new MachineSystemInformationProvider(Path.Combine(dataDirectory, "device-id"));
        OsInformation = systemInformationProvider.OsInformation;

        var setup = new Components.Setup.Setup(_secureStorage, settingsManager, _sessionCollection);
        // The last profile switch starts as Done with the current time, so the app begins with no
        // switch in progress.
        AppSettings = new AppSettings(setup)
        {
            ClientType = clientType,
            AutoStart = settingsManager.AutoStart,
            AutoSaml = settingsManager.AutoSaml,
            KeepCredentials = settingsManager.KeepCredentials,
            PinCaching = settingsManager.PinCaching,
            NoIntroMessage = settingsManager.NoIntroMessage,
            LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Done,
                Timestamp = DateTimeOffset.Now
            }
        };
        var logPackageHandler = new LogPackageHandler(logsDirectory);
        StatusProvider = new StatusProvider(new SetupLogic(setup, _secureStorage, settingsManager, _sessionCollection),
            logPackageHandler, settingsManager, _secureStorage,
            systemInformationProvider, AppSettings, _sessionCollection);
        // Only web clients push the stored-settings blob, on every change of either the settings
        // or the secure storage.
        if (isWeb)
        {
            settingsManager.OnChanged += SendStoredSettings;
            _secureStorage.OnChanged += SendStoredSettings;
        }

        // An unknown driver name throws ArgumentException here, out of the constructor, after the
        // directories have already been created.
        var sessionLogicFactory = new SessionLogicFactory(_secureStorage, settingsManager, systemInformationProvider, setup,
            AppSettings, logPackageHandler, CreateVpnDriver(driver, Path.Combine(dataDirectory, "driver.sock")),
            _sessionCollection, StatusProvider, Path.Combine(dataDirectory, "certificates"));
        _sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, _sessionCollection, new ClientIdleLogic());
        // Assigned after construction because the collection logic needs the session logic
        // factory, which itself takes the status provider.
        StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;

        // Profiles load only once the status provider and the collection logic are joined.
        setup.LoadProfiles();
        Log.Info($"Client data in '{dataDirectory}', {clientType} client, '{driver}' VPN driver.");
    }

    public StatusProvider StatusProvider { get; }
    public IConfiguratorManager ConfiguratorManager { get; }
    public ISettingsManager SettingsManager { get; }
    public AppSettings AppSettings { get; }
    public Os OsInformation { get; }

    public BusinessLogic CreateBusinessLogic(bool waitForReady)
    {
        return new BusinessLogic(_sessionCollectionLogic, StatusProvider, waitForReady);
    }

    private static IVpnDriver CreateVpnDriver(string driver, string driverSocket)
    {
        return driver switch
        {
            ProxyDriver => new ProxyVpnDriver(new NullProxyAutoConfig()),
            ServiceDriver => new ServiceVpnDriver(new UnixSocketTextCommunicationFactory(driverSocket)),
            _ => throw new ArgumentException($"Unknown VPN driver '{driver}' (use '{ProxyDriver}' or '{ServiceDriver}').", nameof(driver))
        };
    }

    private void SendStoredSettings()
    {
        // Turns the whole secure storage into a blob and hands it to the status provider on every
        // call.
        StatusProvider.SendStoredSettings(_secureStorage.ToBlob());
    }
}
