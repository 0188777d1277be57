namespace Shared.Proxy
{
    /// <summary>
    /// Reads and writes the user's operating-system proxy settings.
    /// </summary>
    public interface IProxyAutoConfig
    {
        OsProxyConfig GetOsProxyConfig();
        void SetOsProxyConfig(OsProxyConfig config);
    }
}
