/*
 * Splits an LDAP-style distinguished name into key/value pairs by scanning for '=' and ',', and
 * GetCns keeps the values whose key is CN. A backslash makes the scanner skip the next character,
 * but the backslash stays in the value; for example, "CN=x\,y" yields the value "x\,y".
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Utility
{
    public static class DistinguishedNameParsing
    {
        /// <summary>
        /// Keys are trimmed but values are not. Tracing "CN=a, CN=b" gives the keys "CN" and " CN",
        /// both of which match, and the values "a" and "b".
        /// </summary>
        public static List<string> GetCns(string dn) =>
            (from pair in ParseDistinguishedName(dn) where pair.Key.Trim() == "CN" select pair.Value).ToList();

        public static List<KeyValuePair<string, string>> ParseDistinguishedName(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return new List<KeyValuePair<string, string>>();
            }

            var index = 0;
            var currentKey = "";
            var start = 0;
            var keyValues = new List<KeyValuePair<string, string>>();

            // start marks where the current key or value begins, and index is always one past the
            // character just read, hence the -1 in the lengths. Every '=' starts a new key, so
            // "CN=a=b" yields key "a" with value "b". Input with no '=' yields one pair with an
            // empty key.
            while (index < input.Length)
            {
                var cur = input[index++];
                switch (cur)
                {
                    case '\\':
                        index++;
                        break;
                    case '=':
                        var length = index - start - 1;
                        currentKey = input.Substring(start, length);
                        start = index;
                        break;
                    case ',':
                        length = index - start - 1;
                        var value = input.Substring(start, length);
                        keyValues.Add(new KeyValuePair<string, string>(currentKey, value));
                        start = index;
                        break;
                }
            }

            // The remaining text is always added, so input ending in ',' gives a final pair whose
            // value is empty.
            var lastValue = input.Substring(start);
            keyValues.Add(new KeyValuePair<string, string>(currentKey, lastValue));
            return keyValues;
        }
    }
}
