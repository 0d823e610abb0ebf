/*
 * Percent-encodes a fixed set of URL-reserved characters so that user text can sit inside filter
 * literals in a query string. Null or empty input is returned unchanged. A regex pre-check returns
 * the string as it is when none of the characters it detects appear. Otherwise each listed
 * character is replaced by its %XX code.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PellaRel.Addin.Outlook.Storage.Crm
{
    public static class StringExtension
    {
        /// <summary>
        /// Pairs stored flat: even index is the character, the next index is its replacement. "%"
        /// comes first so that the "%" inserted by later replacements is not encoded again.
        /// </summary>
        private static string[] unascapedCharsAndSafeValues = new[]
            {
                "%", "%25",
                " ", "%20",
                "<", "%3C",
                ">", "%3E",
                "#", "%23",
                "{", "%7B",
                "}", "%7D",
                "|", "%7C",
                @"\", "%5C",
                "^", "%5E",
                "~", "%7E",
                "[", "%5B",
                "]", "%5D",
                "`", "%60",
                ";", "%3B",
                "/", "%2F",
                "?", "%3F",
                ":", "%3A",
                "@", "%40",
                "=", "%3D",
                "&", "%26",
                "$", "%24",
                "+", "%2B"
            };


        /// <summary>
        /// Quick pre-check for any character listed above.
        /// </summary>
        private static Regex unascapedCharsDetector = new Regex(@"[ <>#%{}|\^~\[\]`;/?:@=&$+]");

        public static string EscapeNotSupportedChars(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Skips the StringBuilder work in the common case where the text has none of the
            // detected characters.
            if (!unascapedCharsDetector.Match(value).Success)
            {
                return value;
            }

            StringBuilder convertedValue = new StringBuilder(value);

            // Steps two entries at a time, one character and its code. For example, "a b+c"
            // becomes "a%20b%2Bc".
            for (int i = 0; i < unascapedCharsAndSafeValues.Length; i += 2)
            {
                if (value.Contains(unascapedCharsAndSafeValues[i]))
                {
                    convertedValue.Replace(unascapedCharsAndSafeValues[i], unascapedCharsAndSafeValues[i + 1]);
                }
            }

            return convertedValue.ToString();
        }
    }
}
