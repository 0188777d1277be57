namespace Shared.Vpn
{
    /// <summary>
    /// Errors of the tunnel driver. The numbers are exchanged with the driver service (JSON-RPC error codes and
    /// status reports), so keep them stable.
    /// </summary>
    public enum VpnErrorCode
    {
        None = 0,
        BadClientCertificate = 1,
        BadServerCertificate = 2,
        BadCACertificate = 3,
        ServerNameError = 4,
        CrlMissing = 5,
        CrlCertRevoked = 6,
        ConnectionFailed = 7
    }
}
