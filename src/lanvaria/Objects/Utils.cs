using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace lanvaria.Objects
{
    /// <summary>
    /// Conversions of loosely typed values (JSON, XML and database values) with a default for
    /// anything that does not fit.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Numbers and dates are written in the invariant culture, so 1.5 gives "1.5" even where
        /// the decimal separator is a comma; null and DBNull both give def.
        /// </summary>
        public static string IsNullString(object value, string def)
        {
            if (value == null || value is DBNull) return def;
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>
        /// The value only when it is a string; a table of translations gives def.
        /// </summary>
        public static string IsNullStringStrict(object value, string def)
        {
            string s = value as string;
            return s ?? def;
        }

        /// <summary>
        /// Any nonzero number is true, so 0.5 is true; strings match "true", "false", "1" and "0"
        /// in any case, ignoring surrounding spaces. Anything else, such as "yes" or null, gives
        /// def.
        /// </summary>
        public static bool IsNullBool(object value, bool def)
        {
            if (value is bool) return (bool)value;
            if (IsNumber(value)) return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            string s = value as string;
            if (s != null)
            {
                switch (s.Trim().ToLower())
                {
                    case "true":
                    case "1":
                        return true;
                    case "false":
                    case "0":
                        return false;
                }
            }
            return def;
        }

        public static int IsNullInt(object value, int def)
        {
            double d;
            // Values outside the int range give def instead of overflowing. The cast truncates
            // toward zero, so "2.9" gives 2 and "-2.9" gives -2.
            if (!TryGetDouble(value, out d) || d < int.MinValue || d > int.MaxValue) return def;
            return (int)d;
        }

        public static double IsNullDouble(object value, double def)
        {
            double d;
            return TryGetDouble(value, out d) ? d : def;
        }

        public static Guid IsNullGuid(object value, Guid def)
        {
            if (value is Guid) return (Guid)value;
            string s = value as string;
            Guid g;
            // Only strings are parsed; surrounding spaces are ignored.
            if (s != null && Guid.TryParse(s.Trim(), out g)) return g;
            return def;
        }

        /// <summary>
        /// pos &lt; 0: text is a charset name. pos &gt;= 0: the value of "charset=" found at pos in
        /// a Content-Type. Returns the matching encoding, or def when there is none.
        /// </summary>
        public static Encoding DefineCharset(string text, int pos, Encoding def)
        {
            if (string.IsNullOrEmpty(text)) return def;
            string name = text;
            if (pos >= 0)
            {
                // The '=' is searched for from pos, so pos must be at or before the '=' of
                // charset. For example, text/html; charset="utf-8"; x gives utf-8.
                int eq = text.IndexOf('=', pos);
                if (eq < 0) return def;
                name = text.Substring(eq + 1);
                // A value ends at the first ';', ',' or space, which drops any later parameters.
                int end = name.IndexOfAny(new[] { ';', ',', ' ' });
                if (end >= 0) name = name.Substring(0, end);
            }
            name = name.Trim().Trim('"', '\'');
            if (name.Length == 0) return def;
            try
            {
                // Names that are not known throw ArgumentException, which becomes def.
                return Encoding.GetEncoding(name);
            }
            catch (ArgumentException)
            {
                return def;
            }
        }

        /// <summary>
        /// The alphabet has 57 characters and no 0, 1, I, O or l. Each of the 16 random bytes picks
        /// one character by remainder, so the result always has 16 characters.
        /// </summary>
        public static string GenerageStrongPassword()
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
            byte[] random = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            StringBuilder sb = new StringBuilder();
            foreach (byte b in random) sb.Append(chars[b % chars.Length]);
            return sb.ToString();
        }

        static bool IsNumber(object value)
        {
            // Only these boxed numeric types count as numbers; char, bool and enums do not.
            return value is int || value is long || value is short || value is byte || value is sbyte
                || value is uint || value is ulong || value is ushort
                || value is double || value is float || value is decimal;
        }

        static bool TryGetDouble(object value, out double d)
        {
            d = 0;
            if (IsNumber(value))
            {
                d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            string s = value as string;
            // With NumberStyles.Float a sign, a decimal point and an exponent are allowed, but
            // thousands separators are not, so "1,5" fails.
            return s != null && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }
}
