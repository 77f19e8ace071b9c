// Stand-in for the LZMA SDK's SevenZipHelper (the SDK is not a package here): hands the coding on to
// SharpCompress's LZMA. Layout: 5 property bytes, 8-byte little-endian uncompressed length, raw stream.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public static class SevenZipHelper
    {
        public static byte[] Compress(byte[] input)
        {
            var body = new MemoryStream();
            byte[] properties;
            using (var lzma = new LzmaStream(new LzmaEncoderProperties(), false, body))
            {
                lzma.Write(input, 0, input.Length);
                properties = lzma.Properties;
            }
            var output = new MemoryStream();
            output.Write(properties, 0, properties.Length);
            output.Write(BitConverter.GetBytes((long)input.Length), 0, 8);
            var raw = body.ToArray();
            output.Write(raw, 0, raw.Length);
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] input)
        {
            if (input.Length < 13)
            {
                throw new InvalidDataException("LZMA data too short");
            }
            var properties = new byte[5];
            Array.Copy(input, properties, 5);
            long length = BitConverter.ToInt64(input, 5);
            var output = new byte[length];
            using (var lzma = new LzmaStream(properties, new MemoryStream(input, 13, input.Length - 13), input.Length - 13, length))
            {
                int read = 0;
                while (read < length)
                {
                    int n = lzma.Read(output, read, (int)(length - read));
                    if (n <= 0)
                    {
                        throw new InvalidDataException("LZMA data ends early");
                    }
                    read += n;
                }
            }
            return output;
        }
    }
}
