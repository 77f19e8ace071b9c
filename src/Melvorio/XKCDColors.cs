// The game's named colours (values from the xkcd colour survey) and a stable colour per name for editor labels.
using System;
using UnityEngine;

namespace Melvorio
{
    public static class XKCDColors
    {
        public static readonly Color AcidGreen = Rgb(0x8ffe09);
        public static readonly Color Blueberry = Rgb(0x464196);
        public static readonly Color BlueViolet = Rgb(0x5d06e9);
        public static readonly Color DarkCyan = Rgb(0x0a888a);
        public static readonly Color DarkOrange = Rgb(0xc65102);
        public static readonly Color Forest = Rgb(0x0b5509);
        public static readonly Color FreshGreen = Rgb(0x69d84f);
        public static readonly Color Gold = Rgb(0xdbb40c);
        public static readonly Color MidnightPurple = Rgb(0x280137);
        public static readonly Color PastelPink = Rgb(0xffbacd);
        public static readonly Color PeachyPink = Rgb(0xff9a8a);
        public static readonly Color Pink = Rgb(0xff81c0);
        public static readonly Color PinkPurple = Rgb(0xdb4bda);
        public static readonly Color PurpleGrey = Rgb(0x866f85);
        public static readonly Color RedOrange = Rgb(0xfd3c06);

        /// <summary>
        /// Unpacks a 0xRRGGBB literal into opaque channels in 0..1; for example 0x8ffe09 gives red
        /// 0x8f = 143/255 ≈ 0.56, green 0xfe = 254/255 ≈ 1.0 and blue 0x09 = 9/255 ≈ 0.04.
        /// </summary>
        static Color Rgb(int hex)
        {
            return new Color(((hex >> 16) & 0xff) / 255f, ((hex >> 8) & 0xff) / 255f, (hex & 0xff) / 255f, 1f);
        }

        // The same name gives the same colour in every run: the hue comes from an FNV-1a hash of the name.
        public static Color HashMe(string name, float saturation = 0.5f, float value = 1f)
        {
            uint hash = 2166136261;
            // A null name is hashed like an empty one, so it never throws.
            foreach (char c in name ?? string.Empty)
            {
                // The multiply wraps around, as unsigned arithmetic does in C#'s default unchecked
                // context.
                hash = (hash ^ c) * 16777619;
            }
            // The hue in degrees (0..359) is divided by 60, so h lies in [0, 6) and its integer
            // part picks one of six sectors of the colour wheel.
            float h = (hash % 360) / 60f;
            float chroma = value * saturation;
            // A standard HSV to RGB step: with the default saturation 0.5 and value 1, and a hue
            // of 90 degrees, h = 1.5, chroma = 0.5, x = 0.5 * (1 - |1.5 - 1|) = 0.25 and m = 0.5.
            float x = chroma * (1f - Math.Abs(h % 2f - 1f));
            float m = value - chroma;
            float r = 0f, g = 0f, b = 0f;
            switch ((int)h)
            {
                case 0: r = chroma; g = x; break;
                case 1: r = x; g = chroma; break;
                case 2: g = chroma; b = x; break;
                case 3: g = x; b = chroma; break;
                case 4: r = x; b = chroma; break;
                // Only sector 5 reaches the default case, because h never reaches 6.
                default: r = chroma; b = x; break;
            }
            // In the 90-degree example, case 1 sets r = 0.25 and g = 0.5, and adding m gives
            // (0.75, 1, 0.5).
            return new Color(r + m, g + m, b + m, 1f);
        }
    }
}
