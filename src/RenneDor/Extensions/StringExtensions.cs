/*
 * Extension helpers for strings: escaping control characters, null-or-empty tests,
 * case-insensitive regex matching, word splitting with underscores, and lenient parsing. The
 * parsers never throw on bad input; they fall back to a caller-supplied default. Numbers are
 * always read with the invariant culture, so results do not depend on the machine's regional
 * settings.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelleRix.RenneDor.Extensions {
    public static class StringExtensions {
        public static string Escape(this string s) {
            // Backslashes are doubled first so the backslashes added for newline, carriage return
            // and tab are not doubled again; "a" + newline + "b" becomes the five characters a\nb.
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }
        public static bool Is(this string s) {
            return !String.IsNullOrEmpty(s);
        }
        public static bool RegTestIgnoreCase(this string s, string pattern) {
            return Regex.IsMatch(s, pattern, RegexOptions.IgnoreCase);
        }
        public static bool ToBooleanEx(this string s) {
            // Null counts as empty, so null and any unlisted text give false, while " YES " trims
            // and lowercases to "yes", which gives true.
            var text = (s ?? "").Trim().ToLowerInvariant();
            return text == "true" || text == "yes" || text == "1";
        }
        public static double ToDoubleEx(this string s, double defaultValue) {
            return Double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
        public static int ToInt32(this string s, int defaultValue = 0) {
            // NumberStyles.Integer allows surrounding whitespace and a sign but no group
            // separators, so "1,000" returns the default.
            return Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
        public static int ToInt32Ex(this string s, int defaultValue) {
            return s.ToInt32(defaultValue);
        }
        public static long ToInt64Ex(this string s, long defaultValue) {
            return Int64.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
        public static uint ToUInt32Ex(this string s, uint defaultValue) {
            // A negative value such as "-1" fails to parse as unsigned and yields the default.
            return UInt32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
        public static ulong ToUInt64Ex(this string s, ulong defaultValue) {
            return UInt64.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
        public static string ToUnderscores(this string s, string prefix, string suffix) {
            // An underscore goes only between a lowercase letter or digit and a following capital:
            // "MaxValue" gives "Max_Value", while "HTTPServer" is unchanged.
            return prefix + Regex.Replace(s, "(?<=[a-z0-9])(?=[A-Z])", "_") + suffix;
        }
    }
}
