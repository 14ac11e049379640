using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VTS2.Base
{
    public static class Utils
    {
        private static readonly string[] _sizeUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Reads a byte size: a number with an optional K, M or G suffix (1024 steps), optionally
        /// followed by B, in any case. A bare number takes a_defaultUnit, and a lone B means bytes.
        /// </summary>
        public static long ParseKMG(string a_value, string a_defaultUnit)
        {
            var m = Regex.Match(a_value ?? "", @"^\s*(\d+)\s*([KMG]?)(B?)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new FormatException($"'{a_value}' is not a byte size: use a number with an optional K, M or G suffix");

            var unit = m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : m.Groups[3].Value.Length > 0 ? "" : a_defaultUnit ?? "";
            var shift = unit.Length == 0 ? 0 : 10 * ("KMG".IndexOf(char.ToUpperInvariant(unit[0])) + 1);
            return long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) << shift;
        }

        /// <summary>
        /// A path whose file name holds * or ? gives the matching files of its folder in name order.
        /// Any other path, or a pattern that matches nothing, gives itself.
        /// </summary>
        public static IEnumerable<string> ExpandWildcard(this string a_path)
        {
            var name = Path.GetFileName(a_path);
            var dir = Path.GetDirectoryName(a_path) ?? "";
            var folder = dir.Length == 0 ? "." : dir;
            if (name.IndexOfAny(new[] { '*', '?' }) < 0 || !Directory.Exists(folder)) return new[] { a_path };

            var found = Directory.GetFiles(folder, name).Select(f => Path.Combine(dir, Path.GetFileName(f))).OrderBy(f => f, StringComparer.Ordinal).ToList();
            return found.Count > 0 ? found : new List<string> { a_path };
        }

        /// <summary>
        /// A byte count in B, KB, MB, GB or TB (1024 steps), like "2 GB" or "1.5 MB".
        /// </summary>
        public static string PrettySize(this long a_bytes)
        {
            double v = a_bytes;
            var i = 0;
            for (; Math.Abs(v) >= 1024 && i < _sizeUnits.Length - 1; i++) v /= 1024;
            return v.ToString("0.#", CultureInfo.InvariantCulture) + " " + _sizeUnits[i];
        }

        /// <summary>
        /// Turns the sequences \r, \n and \t into CR, LF and TAB. Null stays null.
        /// </summary>
        public static string UnescapeCrLfVt(this string a_str)
        {
            return a_str?.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\t", "\t");
        }
    }
}
