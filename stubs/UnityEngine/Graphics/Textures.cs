// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture and Sprite (Unity is not available here): nothing is
// drawn; a Texture2D keeps a real RGBA pixel array, and LoadImage decodes PNG data into it.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        // RGBA, 4 bytes a pixel, rows from the bottom up as in Unity.
        byte[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        // Decodes a PNG (8-bit, not interlaced) and takes its size; answers false for data that it cannot read.
        public bool LoadImage(byte[] data)
        {
            try
            {
                return DecodePng(data);
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is IndexOutOfRangeException)
            {
                return false;
            }
        }

        bool DecodePng(byte[] d)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d == null || d.Length < 8 || !d.AsSpan(0, 8).SequenceEqual(sig))
            {
                return false;
            }
            int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];
                string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                int s = p + 8;
                if (kind == "IHDR")
                {
                    w = (d[s] << 24) | (d[s + 1] << 16) | (d[s + 2] << 8) | d[s + 3];
                    h = (d[s + 4] << 24) | (d[s + 5] << 16) | (d[s + 6] << 8) | d[s + 7];
                    depth = d[s + 8];
                    type = d[s + 9];
                    interlace = d[s + 12];
                }
                else if (kind == "PLTE") palette = d.AsSpan(s, len).ToArray();
                else if (kind == "tRNS") alpha = d.AsSpan(s, len).ToArray();
                else if (kind == "IDAT") idat.Write(d, s, len);
                else if (kind == "IEND") break;
                p = s + len + 4;
            }
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0 || channels == 0 || (type == 3 && palette == null))
            {
                return false;
            }
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                z.CopyTo(raw);
            }
            byte[] f = raw.ToArray();
            int stride = w * channels;
            var img = new byte[h * stride];
            for (int y = 0; y < h; y++)
            {
                int filter = f[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= channels ? img[y * stride + x - channels] : 0;
                    int b = y > 0 ? img[(y - 1) * stride + x] : 0;
                    int c = x >= channels && y > 0 ? img[(y - 1) * stride + x - channels] : 0;
                    int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                    int pred = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2
                        : filter == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                    img[y * stride + x] = (byte)(f[y * (stride + 1) + 1 + x] + pred);
                }
            }
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * stride + x * channels, o = ((h - 1 - y) * w + x) * 4;
                    byte r, g, b, al = 255;
                    if (type == 3)
                    {
                        int k = img[i];
                        r = palette[k * 3];
                        g = palette[k * 3 + 1];
                        b = palette[k * 3 + 2];
                        if (alpha != null && k < alpha.Length) al = alpha[k];
                    }
                    else if (channels <= 2)
                    {
                        r = g = b = img[i];
                        if (channels == 2) al = img[i + 1];
                    }
                    else
                    {
                        r = img[i];
                        g = img[i + 1];
                        b = img[i + 2];
                        if (channels == 4) al = img[i + 3];
                    }
                    rgba[o] = r;
                    rgba[o + 1] = g;
                    rgba[o + 2] = b;
                    rgba[o + 3] = al;
                }
            }
            width = w;
            height = h;
            pixels = rgba;
            return true;
        }
    }

    public class RenderTexture : Texture
    {
    }

    public class Cubemap : Texture
    {
    }

    public class Sprite : Object
    {
    }
}
