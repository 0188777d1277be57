using System;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Debug;

namespace Shared.Utility.Url
{
    public static class EvsatixUrlValidator
    {
        /// <summary>
        /// Allows only letters, digits, ".", "_", "~", "-" and "=". The length bound comes from
        /// MaxUrlLength, which is a const and so is already set here.
        /// </summary>
        private static readonly Regex SafeToken = new Regex($@"^[A-Za-z0-9._~=-]{{1,{MaxUrlLength}}}$",
            RegexOptions.Compiled);

        private const int MaxUrlLength = 2048;
        private const int MaxPayloadLength = MaxUrlLength;

        /// <summary>
        /// "is not null" makes this a reference null check rather than Uri's overloaded ==.
        /// </summary>
        public static bool IsSafeUrl(System.Uri uri) => uri is not null && IsSafeUrl(uri.ToString());

        /// <summary>
        /// Return true if a URL is safe to use to fetch information from the system
        /// </summary>
        public static bool IsSafeUrl(string url)
        {
            // Any exception while checking counts as a rejection.
            try
            {
                return IsSafeUrlBase(url);
            }
            catch
            {
                Log.Warn("Rejected unsafe evsatix url payload");
                return false;
            }
        }

        private static bool IsSafeUrlBase(string input)
        {
            // Limit URL length
            if (string.IsNullOrWhiteSpace(input) || input.Length > MaxUrlLength)
            {
                return false;
            }

            // Reject everything that can be used for control characters:
            if (input.Any(char.IsControl))
            {
                return false;
            }

            if (!System.Uri.TryCreate(input, UriKind.Absolute, out var uri))
            {
                return false;
            }

            // Reject http auth:
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }

            // Only allow query strings (which contains the payload) and no fragments:
            if (!string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }

            foreach (var segment in uri.Segments)
            {
                var unescaped = System.Uri.UnescapeDataString(segment);
                
                // Hard-stop when trying to navigate out of the scheme://host/[token] pattern
                // double slash in a row is normal in the beginning of the path after schema:
                if (unescaped == "/")
                {
                    continue;
                }
                
                // After unescaping, a slash may only be the final character, so an encoded "%2F"
                // inside a segment, as in "a%2Fb", is rejected.
                var firstSlashIndex = unescaped.IndexOf('/');
                if (firstSlashIndex >= 0)
                {
                    if (firstSlashIndex != unescaped.Length - 1 || unescaped.LastIndexOf('/') != firstSlashIndex)
                    {
                        return false;
                    }
                }

                var trimmedSegment = unescaped.Trim('/');

                // A dot segment that the parser left in place, such as "%2E%2E%2F", navigates upwards.
                if (trimmedSegment is "." or "..")
                {
                    return false;
                }

                // Segments that are empty after trimming, for example from "//", are allowed.
                if (trimmedSegment.Length != 0 && !SafeToken.IsMatch(trimmedSegment))
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(uri.Query))
            {
                return true;
            }

            // If we have a query, we don't want it to break out of parameters or anything similar, so block
            // characters which are bad for control
            var unescapedQuery = System.Uri.UnescapeDataString(uri.Query);
            const string unsafeChars = "'\"\\<>"; // Allow spaces and most other characters, like + and =
            return unescapedQuery.IndexOfAny(unsafeChars.ToCharArray()) < 0;
        }
    }
}
