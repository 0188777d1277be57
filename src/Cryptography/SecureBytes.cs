using System;
using System.Text;

namespace Shared.Cryptography
{
    /// <summary>
    /// A secret (a password) held as UTF-8 bytes rather than as a string, cleared on Dispose.
    /// </summary>
    public sealed class SecureBytes : IDisposable
    {
        private readonly byte[] _bytes;

        public SecureBytes(string value)
        {
            _bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        }

        private SecureBytes(byte[] bytes)
        {
            _bytes = bytes;
        }

        public SecureBytes Clone()
        {
            return new SecureBytes((byte[])_bytes.Clone());
        }

        /// <summary>
        /// The secret as text, for the moment it is sent.
        /// </summary>
        public string ToUnsecureString()
        {
            return Encoding.UTF8.GetString(_bytes);
        }

        public void Dispose()
        {
            Array.Clear(_bytes);
        }
    }
}
