namespace Shared.Vpn
{
    public static class VpnErrorCodeExtensions
    {
        /// <summary>
        /// True when the gateway refused the VPN client certificate, which a new certificate can cure.
        /// </summary>
        public static bool IsBadClientCertificate(this VpnErrorCode code)
        {
            return code == VpnErrorCode.BadClientCertificate;
        }
    }
}
