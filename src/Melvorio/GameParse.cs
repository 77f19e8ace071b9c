// The game's parsing helpers: coercions of MiniJSON values (long, double, string, bool) and uints in byte headers.
using System;
using System.Globalization;

namespace Melvorio
{
    public static partial class GameParse
    {
        public static float GetFloat(object o)
        {
            switch (o)
            {
                case double d: return (float)d;
                case float f: return f;
                case long l: return l;
                case int i: return i;
                case bool b: return b ? 1f : 0f;
                case string s:
                    float v;
                    return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
                default: return 0f;
            }
        }

        public static int GetInt(object o)
        {
            switch (o)
            {
                case long l: return (int)l;
                case int i: return i;
                case string s:
                    int v;
                    return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (int)GetFloat(s);
                default: return (int)GetFloat(o);
            }
        }

        // A name (any case) or a number; anything else gives default(T).
        public static T GetEnum<T>(object o) where T : struct
        {
            T value;
            if (o is string s)
            {
                return Enum.TryParse(s, true, out value) ? value : default(T);
            }
            return o == null ? default(T) : (T)Enum.ToObject(typeof(T), GetInt(o));
        }

        // Writes value little-endian at offset and hands back the same array.
        public static byte[] PutUInt(byte[] data, int offset, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                data[offset + i] = (byte)(value >> (8 * i));
            }
            return data;
        }

        public static uint GetUInt(byte[] data, int offset)
        {
            uint value = 0;
            for (int i = 0; i < 4; i++)
            {
                value |= (uint)data[offset + i] << (8 * i);
            }
            return value;
        }

        // True when the first count bytes of data equal those of prefix.
        public static bool StartsWith(byte[] data, byte[] prefix, int count)
        {
            if (data == null || data.Length < count || prefix.Length < count)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (data[i] != prefix[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
