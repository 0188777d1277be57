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
    public const string ProxyDriver = "proxy";
    public const string ServiceDriver = "service";

    private readonly SessionCollection _sessionCollection = new();
    private readonly SessionCollectionLogic _sessionCollectionLogic;

    /// <param name="dataDirectory">Holds the settings, the secure storage, the logs and the sockets.</param>
    /// <param name="clientType">Web makes a web client (web system information, stored-settings blob).</param>
    /// <param name="driver">"proxy" (ProxyVpnDriver) or "service" (the VPN driver service on DIR/driver.sock).</param>
    public LogicFactory(string dataDirectory, ClientType clientType, string driver)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(DataDirectory);
        var logsDirectory = Path.Combine(DataDirectory, "logs");
        Directory.CreateDirectory(logsDirectory);
        var isWeb = clientType == ClientType.Web;

        var settingsManager = new FileSettingsManager(Path.Combine(DataDirectory, "settings.json"), isWeb,
            Path.Combine(DataDirectory, "scripts"));
        var secureStorage = new FileSecureStorage(Path.Combine(DataDirectory, "secure-storage.json"), settingsManager);
        SettingsManager = settingsManager;
        SecureStorage = secureStorage;
        ConfiguratorManager = new FileConfiguratorManager(Path.Combine(DataDirectory, "configurator.json"), settingsManager,
            secureStorage);
        ISystemInformationProvider systemInformationProvider = isWeb
            ? new WebSystemInformationProvider(logsDirectory)
            : new NullSystemInformationProvider();
        OsInformation = systemInformationProvider.OsInformation;

        var setup = new Components.Setup.Setup(secureStorage, settingsManager, _sessionCollection);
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
        SetupLogic = new SetupLogic(setup, secureStorage, settingsManager, _sessionCollection);
        LogPackageHandler = new LogPackageHandler(logsDirectory);
        StatusProvider = new StatusProvider(SetupLogic, LogPackageHandler, settingsManager, secureStorage,
            systemInformationProvider, AppSettings, _sessionCollection);
        if (isWeb)
        {
            settingsManager.OnChanged += SendStoredSettings;
            secureStorage.OnChanged += SendStoredSettings;
        }

        var sessionLogicFactory = new SessionLogicFactory(secureStorage, settingsManager, systemInformationProvider, setup,
            AppSettings, LogPackageHandler, CreateVpnDriver(driver), _sessionCollection, StatusProvider,
            Path.Combine(DataDirectory, "certificates"));
        _sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, _sessionCollection, new ClientIdleLogic());
        StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;

        setup.LoadProfiles();
        Log.Info($"Client data in '{DataDirectory}', {clientType} client, '{driver}' VPN driver.");
    }

    public string DataDirectory { get; }
    public StatusProvider StatusProvider { get; }
    public IConfiguratorManager ConfiguratorManager { get; }
    public ISettingsManager SettingsManager { get; }
    public ISecureStorage SecureStorage { get; }
    public AppSettings AppSettings { get; }
    public Os OsInformation { get; }
    public SetupLogic SetupLogic { get; }
    public LogPackageHandler LogPackageHandler { get; }

    public BusinessLogic CreateBusinessLogic(bool waitForReady)
    {
        return new BusinessLogic(_sessionCollectionLogic, StatusProvider, waitForReady);
    }

    private IVpnDriver CreateVpnDriver(string driver)
    {
        return driver switch
        {
            ProxyDriver => new ProxyVpnDriver(new NullProxyAutoConfig()),
            ServiceDriver => new ServiceVpnDriver(new UnixSocketTextCommunicationFactory(Path.Combine(DataDirectory, "driver.sock"))),
            _ => throw new ArgumentException($"Unknown VPN driver '{driver}' (use '{ProxyDriver}' or '{ServiceDriver}').", nameof(driver))
        };
    }

    private void SendStoredSettings()
    {
        StatusProvider.SendStoredSettings(((FileSecureStorage)SecureStorage).ToBlob());
    }
}
