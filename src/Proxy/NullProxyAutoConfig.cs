using Shared.Debug;

namespace Shared.Proxy
{
    /// <summary>
    /// For a system without operating-system proxy settings: it starts with none and keeps what it is given in
    /// memory only.
    /// </summary>
    public class NullProxyAutoConfig : IProxyAutoConfig
    {
        private OsProxyConfig _config = new OsProxyConfig();

        public OsProxyConfig GetOsProxyConfig()
        {
            return _config;
        }

        public void SetOsProxyConfig(OsProxyConfig config)
        {
            Log.Info($"Proxy settings: PAC URL '{config.AutoConfigUrl}' (enabled: {config.IsAutoConfigUrlEnabled}).");
            _config = config;
        }
    }
}
