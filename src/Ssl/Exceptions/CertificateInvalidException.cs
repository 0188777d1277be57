using System;

namespace Shared.Ssl.Exceptions
{
    /// <summary>
    /// A server certificate was rejected. InvalidCa: it does not chain to the expected CA (which may
    /// mean the CA has rolled over), rather than being invalid in itself.
    /// </summary>
    public class CertificateInvalidException : Exception
    {
        public CertificateInvalidException(bool invalidCa)
            : base(invalidCa ? "The certificate is not issued by the trusted CA." : "The certificate is not valid.")
        {
            InvalidCa = invalidCa;
        }

        public bool InvalidCa { get; }
    }
}
