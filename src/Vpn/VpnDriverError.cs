namespace Shared.Vpn
{
    /// <summary>
    /// Outcome of a tunnel connect (SslWrapper.shim_connect). The default value means no error.
    /// </summary>
    public struct VpnDriverError
    {
        public VpnErrorCode VpnErrorCode { get; set; }
        public string Message { get; set; }

        public string ToLogString()
        {
            return string.IsNullOrEmpty(Message) ? VpnErrorCode.ToString() : $"{VpnErrorCode}: {Message}";
        }
    }
}
