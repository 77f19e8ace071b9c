// Stand-in for UnityEngine's ColorUtility (Unity is not available here): colours to and from HTML hex strings.
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        static int ToByte(float f) => (int)Mathf.Round(Mathf.Clamp01(f) * 255f);

        public static string ToHtmlStringRGB(Color color)
        {
            return ToByte(color.r).ToString("X2") + ToByte(color.g).ToString("X2") + ToByte(color.b).ToString("X2");
        }

        // Reads "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA".
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            // Only hex strings are read here: a string without a leading '#' fails, whereas Unity
            // also accepts colour names such as red or cyan.
            if (htmlString == null || htmlString.Length < 4 || htmlString[0] != '#'
                || !uint.TryParse(htmlString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }
            int n = htmlString.Length - 1;
            uint r;
            uint g;
            uint b;
            uint a = 255;
            if (n == 3 || n == 4)
            {
                int s = (n - 3) * 4;
                r = ((v >> (8 + s)) & 0xF) * 17;
                g = ((v >> (4 + s)) & 0xF) * 17;
                b = ((v >> s) & 0xF) * 17;
                if (n == 4)
                {
                    a = (v & 0xF) * 17;
                }
            }
            else if (n == 6 || n == 8)
            {
                int s = (n - 6) * 4;
                r = (v >> (16 + s)) & 0xFF;
                g = (v >> (8 + s)) & 0xFF;
                b = (v >> s) & 0xFF;
                if (n == 8)
                {
                    a = v & 0xFF;
                }
            }
            else
            {
                return false;
            }
            color = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
            return true;
        }
    }
}
