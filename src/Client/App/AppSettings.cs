/*
 * Holds the client's runtime settings: user preferences that can change, a client type fixed at
 * initialization, and a multi-user flag. The multi-user flag is read once in the constructor and
 * never changes afterwards.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App;

public class AppSettings
{
    public AppSettings(Setup setup)
    {
        // Multi-user is on only when shim_mum_enable returns ShimMumResult.OK; any other result
        // leaves it off.
        IsMultiUser = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;
        Setup = setup;
    }

    // User settings
    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool KeepCredentials { get; set; }
    public bool PinCaching { get; set; }

    public ClientType ClientType { get; init; }
    public bool IsMultiUser { get; }
    public string CryptoKey { get; set; }
    public bool NoIntroMessage { get; set; }

    public string BrowserHost { get; set; }
    public Setup Setup { get; }
    public SwitchingProfileInformation LastProfileSwitch { get; set; }

    public override string ToString()
    {
        return $"{nameof(AutoStart)}: {AutoStart}, {nameof(ClientType)}: {ClientType}";
    }
}
