// The game's binary writer (saves, options, rankings, replays, online messages): fixed-width values
// little-endian, varints as LEB128 (signed ones zigzagged), strings and byte arrays with a varint length.
using System;
using System.Text;

public class FastOutStream
{
    byte[] buffer;
    /// <summary>
    /// Number of bytes written so far; the buffer beyond it is spare capacity, which Clear keeps
    /// for reuse.
    /// </summary>
    int length;

    public FastOutStream(int capacity)
    {
        buffer = new byte[Math.Max(capacity, 1)];
    }

    public void Clear()
    {
        length = 0;
    }

    public byte[] ToArray()
    {
        var result = new byte[length];
        Buffer.BlockCopy(buffer, 0, result, 0, length);
        return result;
    }

    public string ToBase64String()
    {
        return Convert.ToBase64String(buffer, 0, length);
    }

    internal void CopyTo(byte[] target)
    {
        Buffer.BlockCopy(buffer, 0, target, 0, length);
    }

    internal int Count
    {
        get { return length; }
    }

    /// <summary>
    /// Grows to at least double the current size, or to exactly what is needed if that is more, so
    /// a long run of writes copies the buffer only a logarithmic number of times.
    /// </summary>
    void Reserve(int more)
    {
        if (length + more > buffer.Length)
        {
            Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + more));
        }
    }

    void WriteFixed(ulong value, int bytes)
    {
        Reserve(bytes);
        for (int i = 0; i < bytes; i++)
        {
            buffer[length++] = (byte)(value >> (8 * i));
        }
    }

    /// <summary>
    /// Reserves 10 bytes, the most a 64-bit varint can take, then emits seven bits per byte with
    /// the low group first and the top bit marking that more bytes follow: 300 becomes 0xAC 0x02.
    /// </summary>
    void WriteVariable(ulong value)
    {
        Reserve(10);
        while (value >= 0x80)
        {
            buffer[length++] = (byte)(value | 0x80);
            value >>= 7;
        }
        buffer[length++] = (byte)value;
    }

    public void Write(byte value)
    {
        Reserve(1);
        buffer[length++] = value;
    }

    public void Write(bool value)
    {
        Write(value ? (byte)1 : (byte)0);
    }

    public void Write(short value)
    {
        WriteFixed((ushort)value, 2);
    }

    public void Write(ushort value)
    {
        WriteFixed(value, 2);
    }

    public void Write(int value)
    {
        WriteFixed((uint)value, 4);
    }

    public void Write(uint value)
    {
        WriteFixed(value, 4);
    }

    public void Write(long value)
    {
        WriteFixed((ulong)value, 8);
    }

    public void Write(float value)
    {
        WriteFixed((uint)BitConverter.SingleToInt32Bits(value), 4);
    }

    public void Write(byte[] data, int offset, int count)
    {
        Reserve(count);
        Buffer.BlockCopy(data, offset, buffer, length, count);
        length += count;
    }

    public void WriteByteArray(byte[] data, int offset, int count)
    {
        WriteVariableUInt32((uint)count);
        Write(data, offset, count);
    }

    public void WriteVariableUInt32(uint value)
    {
        WriteVariable(value);
    }

    public void WriteVariableInt64(long value)
    {
        // Zigzag maps small magnitudes of either sign to small unsigned values; the arithmetic
        // shift by 63 is all ones for negatives, so 0 maps to 0, -1 to 1, 1 to 2 and -2 to 3.
        WriteVariable((ulong)((value << 1) ^ (value >> 63)));
    }

    // Characters outside ASCII are written as '?'.
    public void WriteAscii(string text)
    {
        text = text ?? string.Empty;
        // The prefix is the char count, which matches the byte count because each char becomes
        // exactly one byte; a surrogate pair becomes two '?' bytes.
        WriteVariableUInt32((uint)text.Length);
        Reserve(text.Length);
        foreach (char c in text)
        {
            buffer[length++] = c < 128 ? (byte)c : (byte)'?';
        }
    }

    public void WriteUtf8(string text)
    {
        // The prefix counts encoded bytes, not chars, because UTF-8 is variable width; a null text
        // is written as empty, a single 0 length byte.
        byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        WriteByteArray(bytes, 0, bytes.Length);
    }
}
