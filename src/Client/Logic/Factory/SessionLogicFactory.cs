using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds a profile's session with its own parts (action center, tokens, certificates, controller,
/// sites, gateways, device claims and network) around the process-wide VPN driver.
/// </summary>
public class SessionLogicFactory
{
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly Components.Setup.Setup _setup;
    private readonly AppSettings _appSettings;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly IVpnDriver _vpnDriver;
    private readonly SessionCollection _sessionCollection;
    private readonly StatusProvider _statusProvider;
    private readonly string _certificatesDirectory;

    public SessionLogicFactory(
        ISecureStorage secureStorage,
        ISettingsManager settingsManager,
        ISystemInformationProvider systemInformationProvider,
        Components.Setup.Setup setup,
        AppSettings appSettings,
        LogPackageHandler logPackageHandler,
        IVpnDriver vpnDriver,
        SessionCollection sessionCollection,
        StatusProvider statusProvider,
        string certificatesDirectory)
    {
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _systemInformationProvider = systemInformationProvider;
        _setup = setup;
        _appSettings = appSettings;
        _logPackageHandler = logPackageHandler;
        _vpnDriver = vpnDriver;
        _sessionCollection = sessionCollection;
        _statusProvider = statusProvider;
        _certificatesDirectory = certificatesDirectory;
    }

    public Task<ISessionLogic> CreateAsync(Profile profile)
    {
        var clientAppSource = new ClientAppSource();
        var actionCenter = new ActionCenter(clientAppSource);
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(_secureStorage, tokenProvider);
        var deviceClaimsHandler = new DeviceClaimsHandler(
            _systemInformationProvider,
            new DefaultOnDemandClaimProvider(),
            new DeviceScriptHandler(_settingsManager, new List<ScriptExtensionHandler> { new ShellScriptExtensionHandler() }),
            _settingsManager);
        var controllerApi = new ControllerApi(_secureStorage, _systemInformationProvider, certificateProvider, tokenProvider,
            _setup, deviceClaimsHandler, new OverrideSrcIpProvider(), _settingsManager.TimeoutSettings.ControllerConnectionTimeout);
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, _secureStorage, tokenProvider,
            _settingsManager.ProtectionProfileMode);
        var providerHandlerFactory = new ProviderHandlerFactory(actionCenter, _secureStorage);
        var userActionLifeCycleLogic = new UserActionLifeCycleLogic(actionCenter, controllerApi, controllerApi,
            tokenProvider, providerHandlerFactory, _settingsManager);
        var siteStatusProvider = new SiteStatusProvider(tokenProvider, certificateProvider);
        var gatewayLogicFactory = new GatewayLogicFactory((ITextMessageCommunicationFactory)_vpnDriver, tokenProvider,
            deviceClaimsHandler, siteStatusProvider, userActionLifeCycleLogic, _logPackageHandler);
        var vpnDriverLogic = new VpnDriverLogic(_vpnDriver, new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive),
            siteStatusProvider, certificateProvider);
        var deviceNetworkLogic = new DeviceNetworkLogic(tokenProvider, siteStatusProvider, _systemInformationProvider);

        ILoginHandler CreateLoginHandler(LoginData loginData, bool onBoardingOtp)
        {
            if (onBoardingOtp)
            {
                return new ConnectOnBoardingOtpLoginHandler(actionCenter, controllerLoginApi, loginData, _appSettings);
            }

            return loginData.IdentityProvider switch
            {
                CredentialProvider => new ConnectCredentialsLoginHandler(actionCenter, controllerLoginApi, loginData,
                    _appSettings, _secureStorage, profile.ExtractedId),
                IdentityProviders.CertificateProvider => new ConnectCertificateLoginHandler(actionCenter, controllerLoginApi,
                    loginData, _appSettings, _certificatesDirectory),
                SamlProvider => new ConnectSamlLoginHandler(actionCenter, controllerLoginApi, loginData, _appSettings,
                    providerHandlerFactory),
                OidcProvider => new ConnectOidcLoginHandler(actionCenter, controllerLoginApi, loginData, _appSettings,
                    _secureStorage, providerHandlerFactory),
                _ => throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider)
            };
        }

        ISessionLogic sessionLogic = new SessionLogic(
            profile,
            actionCenter,
            clientAppSource,
            userActionLifeCycleLogic,
            tokenProvider,
            certificateProvider,
            controllerApi,
            controllerLoginApi,
            siteStatusProvider,
            gatewayLogicFactory,
            vpnDriverLogic,
            deviceNetworkLogic,
            _secureStorage,
            _setup,
            CreateLoginHandler,
            () => _statusProvider.ShouldAutoLogin,
            _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync,
            failedProfile => _sessionCollection.QueueSessionSelection(failedProfile));
        return Task.FromResult(sessionLogic);
    }
}
