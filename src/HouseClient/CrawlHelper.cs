/*
 * Text helpers for reading site replies: cutting the text between two markers, matching names
 * without regard to case, and turning \uXXXX escapes back into characters.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace HouseClient
{
    public class CrawlHelper
    {
        /// <summary>
        /// The text between the first start and the next end. When either is missing it answers
        /// false and leaves result as it was.
        /// </summary>
        public static bool TrySubString(string text, string start, string end, ref string result)
        {
            return TrySubString(text, start, end, false, ref result);
        }

        /// <summary>
        /// As TrySubString, but up to the last end, so nested brackets stay whole.
        /// </summary>
        public static bool TrySubString2(string text, string start, string end, ref string result)
        {
            return TrySubString(text, start, end, true, ref result);
        }

        private static bool TrySubString(string text, string start, string end, bool lastEnd, ref string result)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            int from = text.IndexOf(start, StringComparison.Ordinal);
            if (from < 0)
            {
                return false;
            }
            from += start.Length;
            int to = lastEnd ? text.LastIndexOf(end, StringComparison.Ordinal) : text.IndexOf(end, from, StringComparison.Ordinal);
            if (to < from)
            {
                return false;
            }
            result = text.Substring(from, to - from);
            return true;
        }

        /// <summary>
        /// Ignores case; false when either side is null or empty.
        /// </summary>
        public static bool EqualsString(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
                && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a holds b, ignoring case; false when either side is null or empty.
        /// </summary>
        public static bool ContainsString(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
                && a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Turns \uXXXX escapes, as JSON replies carry Chinese text, into the characters.
        /// </summary>
        public static string ConvertUnionToGB2312(string s)
        {
            return Regex.Replace(s ?? string.Empty, @"\\u([0-9a-fA-F]{4})",
                m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString());
        }

        /// <summary>
        /// At most length characters of s.
        /// </summary>
        public static string SubString(string s, int length)
        {
            return s.Length > length ? s.Substring(0, length) : s;
        }
    }
}
