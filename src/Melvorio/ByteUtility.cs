// The game's bit and byte-order helpers. Bits count from 0 = lowest.
using System;

namespace Melvorio
{
    public static class ByteUtility
    {
        public static bool GetBit(byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        public static byte SetBit(byte value, int bit, bool set)
        {
            return set ? (byte)(value | (1 << bit)) : (byte)(value & ~(1 << bit));
        }

        // Both turn the bytes around in place on a big-endian machine and hand back the same array.
        public static byte[] LocalEndianToLittleEndian(byte[] data)
        {
            return LittleEndianToLocalEndian(data, 0, data.Length);
        }

        public static byte[] LittleEndianToLocalEndian(byte[] data, int offset, int count)
        {
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(data, offset, count);
            }
            return data;
        }
    }
}
