/*
 * One manual HTTP proxy: whether it is used, and its host and port.
 */
namespace Shared.Proxy
{
    public class OsHttpProxy
    {
        public bool IsEnabled { get; set; }
        public string Server { get; set; } = "";
        public int Port { get; set; }
    }
}
