/*
 * Static helpers for names, colours, hashes and units, each independent except that Slugify caps
 * its result through Truncate. Slugify lower-cases and dash-joins text into a slug of at most 80
 * characters, and UniqueSlug then keeps slugs distinct against a set the caller owns and passes to
 * every call. CheckModelFileName returns a message for the first rule a name breaks, so a caller
 * tests it against null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BRINOVIA.Revit.Core.Util
{
    /// <summary>String rules shared by both parts.</summary>
    public static class Text
    {
        /// <summary>Equal ignoring case and surrounding blanks; null counts as "".</summary>
        public static bool CiEq(this string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>1 element, 3 elements.</summary>
        public static string Plural(this int n, string word) => n + " " + word + (n == 1 ? "" : "s");

        public static string Truncate(string s, int max)
        {
            s = s ?? "";
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>#rrggbb or #rrggbbaa (the alpha is read and dropped).</summary>
        public static bool TryParseHexColor(string s, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            var h = (s ?? "").Trim();
            if (h.StartsWith("#")) h = h.Substring(1);
            // The hex-digit check runs before byte.Parse, so Parse never sees bad input; on false,
            // all three outputs stay 0. With eight digits, as in "#11223344", r is 0x11, g is
            // 0x22, b is 0x33, and "44" is never read.
            if ((h.Length != 6 && h.Length != 8) || !h.All(Uri.IsHexDigit)) return false;
            r = byte.Parse(h.Substring(0, 2), NumberStyles.HexNumber);
            g = byte.Parse(h.Substring(2, 2), NumberStyles.HexNumber);
            b = byte.Parse(h.Substring(4, 2), NumberStyles.HexNumber);
            return true;
        }

        /// <summary>
        /// Two lower-case hex digits per channel, so (255, 0, 16) gives "#ff0010", which
        /// TryParseHexColor reads back to the same bytes.
        /// </summary>
        public static string HexColor(byte r, byte g, byte b) => "#" + r.ToString("x2") + g.ToString("x2") + b.ToString("x2");

        static readonly string[] Reserved = { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3" };

        /// <summary>Why a model file name is refused, or null when it is fine.</summary>
        public static string CheckModelFileName(string name, int max)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return "new_model needs a name.";
            if (name.Length > max) return "The model name must be at most " + max + " characters.";
            // Takes each forbidden punctuation character found in the name, then every character
            // below 32, and Distinct keeps each character once.
            var bad = "<>:\"/\\|?*".Where(name.Contains).Concat(name.Where(c => c < 32)).Distinct().ToList();
            if (bad.Count > 0) return "The model name cannot contain " + string.Join(" ", bad.Select(c => c < 32 ? "control characters" : c.ToString())) + ".";
            if (name.EndsWith(".") || name.StartsWith(".")) return "The model name cannot start or end with a dot.";
            // The reserved check uses the upper-cased stem without its extension, so both
            // "con.rvt" and "Aux" are refused.
            var stem = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
            if (Reserved.Contains(stem)) return "\"" + name + "\" is a reserved file name in Windows.";
            return null;
        }

        public static string Sha1Hex(string s)
        {
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? "")).Select(x => x.ToString("x2")));
        }

        /// <summary>Lower-case letters, digits and single dashes; the fallback when nothing is left.</summary>
        public static string Slugify(string s, string fallback)
        {
            var sb = new StringBuilder();
            foreach (var c in (s ?? "").ToLowerInvariant())
            {
                // Any run of other characters, including spaces and non-ASCII letters, becomes a
                // single dash, and no dash is added before the first kept character.
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            // The second trim is needed because the 80-character cut can end on a dash. For
            // example, "Level 1 — Plan!" builds "level-1-plan-" and returns "level-1-plan".
            var slug = Truncate(sb.ToString().Trim('-'), 80).Trim('-');
            return slug.Length == 0 ? fallback : slug;
        }

        /// <summary>The slug, or slug-2, slug-3... when already used; records the one returned.</summary>
        public static string UniqueSlug(string slug, HashSet<string> used)
        {
            var candidate = slug;
            // Suffixes start at 2 and count up until one is free, so with "a" and "a-2" already
            // used the result is "a-3". Because the result is added to the set, the next call with
            // the same slug moves on to the next suffix.
            for (int i = 2; used.Contains(candidate); i++) candidate = slug + "-" + i;
            used.Add(candidate);
            return candidate;
        }
    }

    public static class Units
    {
        public static double InchesToFeet(double inches) => inches / 12.0;
        public static double FeetToInches(double feet) => feet * 12.0;
        public static double DegToRad(double deg) => deg * Math.PI / 180.0;
    }
}
