using System;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography
{
    public static class Crypto
    {
        /// <summary>
        /// SHA-256 of the UTF-8 text as lowercase hex (64 characters).
        /// </summary>
        public static string ComputeSha256Hash(string value)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }
    }
}
