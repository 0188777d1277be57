using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;

namespace Shared.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// "[a, b, c]"; a null sequence gives "[]".
        /// </summary>
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return "[" + string.Join(", ", items ?? Enumerable.Empty<T>()) + "]";
        }

        /// <summary>
        /// "['a', 'b', 'c']"; a null sequence gives "[]".
        /// </summary>
        public static string ToQuotedArrayString<T>(this IEnumerable<T> items)
        {
            return "[" + string.Join(", ", (items ?? Enumerable.Empty<T>()).Select(item => $"'{item}'")) + "]";
        }

        /// <summary>
        /// True when one of the device's DNS suffixes is the trusted suffix. DNS names compare
        /// without regard to case and to a trailing root dot; an empty trusted suffix never matches.
        /// </summary>
        public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string trustedDnsSuffix,
                                                     bool logWhatYouFind)
        {
            var trusted = NormalizeDnsName(trustedDnsSuffix);
            if (trusted.Length == 0)
            {
                return false;
            }

            foreach (var dnsSuffix in dnsSuffixes ?? Enumerable.Empty<string>())
            {
                if (logWhatYouFind)
                {
                    Log.Debug($"Found DNS suffix '{dnsSuffix}'.");
                }

                if (NormalizeDnsName(dnsSuffix) == trusted)
                {
                    if (logWhatYouFind)
                    {
                        Log.Info($"DNS suffix '{dnsSuffix}' matches the trusted DNS suffix '{trustedDnsSuffix}'.");
                    }

                    return true;
                }
            }

            return false;
        }

        private static string NormalizeDnsName(string name)
        {
            return (name ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        }
    }
}
