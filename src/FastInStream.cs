// The game's binary reader, the counterpart of FastOutStream. It reads a window of a byte array;
// a length of 0 (or none) means "to the end of the array". Reading past the window throws.
using System;
using System.IO;
using System.Text;

public class FastInStream
{
    byte[] data;
    int start;
    int end;
    int pos;

    public FastInStream()
    {
        Assign(Array.Empty<byte>());
    }

    public FastInStream(byte[] data, int offset, int length)
    {
        Assign(data, offset, length);
    }

    public static FastInStream FromBase64(string text)
    {
        return new FastInStream(Convert.FromBase64String(text), 0, 0);
    }

    public void Assign(byte[] data, int offset = 0, int length = 0)
    {
        this.data = data ?? Array.Empty<byte>();
        start = offset;
        // A length of 0 or less makes the window run to the end of the array, even with a nonzero
        // offset: offset 4 on a 10-byte array gives end 10 and Length 6.
        end = length > 0 ? offset + length : this.data.Length;
        pos = offset;
    }

    public void AssignBase64(string text)
    {
        Assign(Convert.FromBase64String(text));
    }

    public int Position
    {
        get { return pos - start; }
    }

    public int Length
    {
        get { return end - start; }
    }

    /// <summary>
    /// Every read goes through here; it checks the whole count against the window before moving
    /// pos, so a failed read leaves the position unchanged, and it returns the absolute index where
    /// the bytes start.
    /// </summary>
    int Take(int count)
    {
        if (count < 0 || pos + count > end)
        {
            throw new EndOfStreamException("FastInStream: read of " + count + " bytes at " + Position + " of " + Length);
        }
        int at = pos;
        pos += count;
        return at;
    }

    /// <summary>
    /// Assembles the bytes little-endian, lowest first, so 0x34 then 0x12 gives 0x1234; callers
    /// cast the result down, so a two-byte 0xFFFF read as Int16 becomes -1.
    /// </summary>
    ulong ReadFixed(int bytes)
    {
        int at = Take(bytes);
        ulong value = 0;
        for (int i = 0; i < bytes; i++)
        {
            value |= (ulong)data[at + i] << (8 * i);
        }
        return value;
    }

    /// <summary>
    /// Decodes a LEB128 varint, seven bits per byte with the low group first, for as long as the
    /// top bit is set: 0xAC 0x02 gives 0x2C + (2 &lt;&lt; 7) = 300. A truncated varint fails in
    /// Take, and more than maxBytes continuation bytes throws InvalidDataException with those bytes
    /// already consumed.
    /// </summary>
    ulong ReadVariable(int maxBytes)
    {
        ulong value = 0;
        for (int i = 0; i < maxBytes; i++)
        {
            byte b = data[Take(1)];
            value |= (ulong)(b & 0x7f) << (7 * i);
            if (b < 0x80)
            {
                return value;
            }
        }
        throw new InvalidDataException("FastInStream: varint too long");
    }

    public byte ReadByte()
    {
        return data[Take(1)];
    }

    public bool ReadBoolean()
    {
        return ReadByte() != 0;
    }

    public short ReadInt16()
    {
        return (short)ReadFixed(2);
    }

    public ushort ReadUInt16()
    {
        return (ushort)ReadFixed(2);
    }

    public int ReadInt32()
    {
        return (int)ReadFixed(4);
    }

    public uint ReadUInt32()
    {
        return (uint)ReadFixed(4);
    }

    public long ReadInt64()
    {
        return (long)ReadFixed(8);
    }

    public float ReadSingle()
    {
        return BitConverter.Int32BitsToSingle((int)ReadFixed(4));
    }

    public uint ReadVariableUInt32()
    {
        return (uint)ReadVariable(5);
    }

    /// <summary>
    /// Undoes zigzag encoding, where even values are non-negative and odd ones negative: 3 becomes
    /// 1 ^ -1 = -2, and 4 becomes 2.
    /// </summary>
    public long ReadVariableInt64()
    {
        ulong v = ReadVariable(10);
        return (long)(v >> 1) ^ -(long)(v & 1);
    }

    public void Read(byte[] target, int offset, int count)
    {
        Buffer.BlockCopy(data, Take(count), target, offset, count);
    }

    public byte[] ReadByteArray()
    {
        var result = new byte[ReadVariableUInt32()];
        Read(result, 0, result.Length);
        return result;
    }

    public string ReadAscii()
    {
        // The length is cast to int, so a stored length above int.MaxValue turns negative and Take
        // rejects it.
        int count = (int)ReadVariableUInt32();
        int at = Take(count);
        return Encoding.ASCII.GetString(data, at, count);
    }

    public string ReadUtf8()
    {
        int count = (int)ReadVariableUInt32();
        int at = Take(count);
        return Encoding.UTF8.GetString(data, at, count);
    }
}
