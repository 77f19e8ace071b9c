// The game's text helpers: culture-invariant numbers, timers, base64 and localized-parameter replacement.
using System;
using System.Globalization;
using System.Text;

namespace Melvorio
{
    public static class TextUtility
    {
        public static float ParseFloat(string text)
        {
            // Uses the invariant culture, so "1.5" parses whatever the system locale is. Invalid
            // or null text throws.
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // Writes prefix, value and suffix into buffer without allocating; returns the length written.
        public static int FormatInteger(long value, string prefix, string suffix, char[] buffer)
        {
            // buffer must have room for prefix, sign, digits and suffix; nothing checks its
            // length.
            int len = 0;
            foreach (char c in prefix ?? string.Empty)
            {
                buffer[len++] = c;
            }
            // Computing the magnitude this way avoids negating long.MinValue: for MinValue,
            // -(value + 1) is long.MaxValue, and adding 1 gives 9223372036854775808.
            ulong magnitude = value < 0 ? (ulong)(-(value + 1)) + 1 : (ulong)value;
            if (value < 0)
            {
                buffer[len++] = '-';
            }
            int digitsStart = len;
            // The do-while writes "0" for zero. Digits come out least significant first and are
            // then reversed, so -120 writes '-', then 0, 2, 1, which reverses to "120".
            do
            {
                buffer[len++] = (char)('0' + (int)(magnitude % 10));
                magnitude /= 10;
            }
            while (magnitude > 0);
            Array.Reverse(buffer, digitsStart, len - digitsStart);
            foreach (char c in suffix ?? string.Empty)
            {
                buffer[len++] = c;
            }
            return len;
        }

        // "m:ss.cc", with hours in front ("h:mm:ss.cc") when there are any or when showHours is set.
        public static string FormatTimer(float seconds, bool showHours)
        {
            // Negative input is clamped to 0. For example, 3725.456 s is 372546 hundredths, giving
            // h=1, m=2, s=5, c=46 and "1:02:05.46". In the short form minutes are not padded: 65.5
            // gives "1:05.50".
            long hundredths = (long)Math.Round(Math.Max(0f, seconds) * 100.0);
            long h = hundredths / 360000;
            long m = hundredths / 6000 % 60;
            long s = hundredths / 100 % 60;
            long c = hundredths % 100;
            var inv = CultureInfo.InvariantCulture;
            if (h > 0 || showHours)
            {
                return string.Format(inv, "{0}:{1:00}:{2:00}.{3:00}", h, m, s, c);
            }
            return string.Format(inv, "{0}:{1:00}.{2:00}", m, s, c);
        }

        public static string ToBase64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        public static string FromBase64(string base64)
        {
            // Null reads as empty. Text that is not valid base64 throws.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? string.Empty));
        }

        // Keeps only the characters listed in allowed.
        public static string InverseTrim(string text, char[] allowed)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? string.Empty)
            {
                // Searches allowed linearly for each char.
                if (Array.IndexOf(allowed, c) >= 0)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        // Replaces "{0}", "{1}", ... with the values; placeholders without a value stay as they are.
        public static string ReplaceStringParameterValues(string text, params string[] values)
        {
            var sb = new StringBuilder(text ?? string.Empty);
            for (int i = 0; i < values.Length; i++)
            {
                // Replacements run in index order, so a value for {0} that contains "{1}" is
                // itself replaced by values[1] on the next pass.
                sb.Replace("{" + i.ToString(CultureInfo.InvariantCulture) + "}", values[i] ?? string.Empty);
            }
            return sb.ToString();
        }
    }
}
