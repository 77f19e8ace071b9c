// Stand-in for Lidgren.Network's NetBuffer and message classes (the library is not available here): a bit-level buffer
// (writes append at LengthBits, reads advance Position, both in bits) and the messages built on it.
using System;
using System.Net;
using System.Text;

namespace Lidgren.Network
{
    public class NetBuffer
    {
        byte[] data = new byte[16];
        int lengthBits;
        long position;

        public byte[] Data { get { return data; } }

        public int LengthBits
        {
            get { return lengthBits; }
            set
            {
                EnsureBits(value);
                lengthBits = value;
            }
        }

        public int LengthBytes { get { return (lengthBits + 7) >> 3; } }

        public long Position { get { return position; } set { position = value; } }

        public int PositionInBytes { get { return (int)(position >> 3); } }

        void EnsureBits(int bits)
        {
            int bytes = (bits + 7) >> 3;
            if (bytes > data.Length)
            {
                Array.Resize(ref data, Math.Max(bytes, data.Length * 2));
            }
        }

        internal void WriteBits(ulong value, int bits)
        {
            EnsureBits(lengthBits + bits);
            while (bits > 0)
            {
                int index = lengthBits >> 3;
                int offset = lengthBits & 7;
                int take = Math.Min(8 - offset, bits);
                int mask = ((1 << take) - 1) << offset;
                data[index] = (byte)((data[index] & ~mask) | (((int)value << offset) & mask));
                value >>= take;
                bits -= take;
                lengthBits += take;
            }
        }

        internal ulong ReadBits(int bits)
        {
            if (position + bits > lengthBits)
            {
                throw new InvalidOperationException("Trying to read past the end of the buffer");
            }
            ulong value = 0;
            int done = 0;
            while (done < bits)
            {
                int index = (int)(position >> 3);
                int offset = (int)(position & 7);
                int take = Math.Min(8 - offset, bits - done);
                value |= (ulong)((data[index] >> offset) & ((1 << take) - 1)) << done;
                done += take;
                position += take;
            }
            return value;
        }

        public void Write(byte value) { WriteBits(value, 8); }
        public void Write(short value) { WriteBits((ushort)value, 16); }
        public void Write(int value) { WriteBits((uint)value, 32); }
        public void Write(long value) { WriteBits((ulong)value, 64); }
        public void Write(float value) { WriteBits(BitConverter.SingleToUInt32Bits(value), 32); }

        public void Write(byte[] source)
        {
            if ((lengthBits & 7) == 0)
            {
                EnsureBits(lengthBits + source.Length * 8);
                Buffer.BlockCopy(source, 0, data, lengthBits >> 3, source.Length);
                lengthBits += source.Length * 8;
            }
            else
            {
                foreach (byte b in source)
                {
                    WriteBits(b, 8);
                }
            }
        }

        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            WriteVariableUInt32((uint)bytes.Length);
            Write(bytes);
        }

        public void Write(IPEndPoint endPoint)
        {
            byte[] address = endPoint.Address.GetAddressBytes();
            Write((byte)address.Length);
            Write(address);
            Write((short)endPoint.Port);
        }

        /// <summary>
        /// Returns nothing in this stub; Lidgren's version returns the number of bytes written.
        /// </summary>
        public void WriteVariableUInt32(uint value)
        {
            WriteVariableUInt64(value);
        }

        public void WriteVariableInt32(int value)
        {
            WriteVariableUInt64((uint)((value << 1) ^ (value >> 31)));
        }

        public void WriteVariableInt64(long value)
        {
            WriteVariableUInt64((ulong)((value << 1) ^ (value >> 63)));
        }

        void WriteVariableUInt64(ulong value)
        {
            while (value >= 0x80)
            {
                Write((byte)(value | 0x80));
                value >>= 7;
            }
            Write((byte)value);
        }

        public byte ReadByte() { return (byte)ReadBits(8); }
        public short ReadInt16() { return (short)ReadBits(16); }
        public int ReadInt32() { return (int)ReadBits(32); }
        public long ReadInt64() { return (long)ReadBits(64); }
        public float ReadFloat() { return BitConverter.UInt32BitsToSingle((uint)ReadBits(32)); }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || position + count * 8L > lengthBits)
            {
                throw new InvalidOperationException("Trying to read past the end of the buffer");
            }
            byte[] result = new byte[count];
            if ((position & 7) == 0)
            {
                Buffer.BlockCopy(data, (int)(position >> 3), result, 0, count);
                position += count * 8L;
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    result[i] = ReadByte();
                }
            }
            return result;
        }

        public string ReadString()
        {
            return Encoding.UTF8.GetString(ReadBytes((int)ReadVariableUInt32()));
        }

        public IPEndPoint ReadIPEndPoint()
        {
            byte[] address = ReadBytes(ReadByte());
            return new IPEndPoint(new IPAddress(address), (ushort)ReadInt16());
        }

        public uint ReadVariableUInt32()
        {
            return (uint)ReadVariableUInt64();
        }

        public int ReadVariableInt32()
        {
            uint n = (uint)ReadVariableUInt64();
            return (int)(n >> 1) ^ -(int)(n & 1);
        }

        public long ReadVariableInt64()
        {
            ulong n = ReadVariableUInt64();
            return (long)(n >> 1) ^ -(long)(n & 1);
        }

        /// <summary>
        /// Private in this stub, while Lidgren's NetBuffer offers ReadVariableUInt64 and
        /// WriteVariableUInt64 publicly.
        /// </summary>
        ulong ReadVariableUInt64()
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7f) << shift;
                if (b < 0x80)
                {
                    return value;
                }
            }
            throw new InvalidOperationException("Bad variable-length integer");
        }

        internal byte[] ToBytes()
        {
            byte[] result = new byte[LengthBytes];
            Buffer.BlockCopy(data, 0, result, 0, result.Length);
            return result;
        }
    }

    /// <summary>
    /// Can be built with new in this stub; in Lidgren its constructor is internal and messages come
    /// from the peer's CreateMessage.
    /// </summary>
    public class NetOutgoingMessage : NetBuffer
    {
    }

    public class NetIncomingMessage : NetBuffer
    {
        public NetIncomingMessageType MessageType { get; internal set; }
        public NetConnection SenderConnection { get; internal set; }
        public IPEndPoint SenderEndPoint { get; internal set; }
        public int SequenceChannel { get; internal set; }

        internal NetIncomingMessage(NetIncomingMessageType type, NetConnection connection, IPEndPoint endPoint)
        {
            MessageType = type;
            SenderConnection = connection;
            SenderEndPoint = endPoint;
        }
    }
}
