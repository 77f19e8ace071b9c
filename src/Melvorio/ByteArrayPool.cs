// The game's pool of byte arrays for network messages, kept by exact length; thread-safe. TempBuffer hands
// its array back to the pool when disposed.
using System;
using System.Collections.Generic;

namespace Melvorio
{
    public static class ByteArrayPool
    {
        /// <summary>
        /// Caps how many spare arrays of one length are kept; arrays returned beyond that are left
        /// to the garbage collector.
        /// </summary>
        const int MaxPerLength = 32;
        static readonly Dictionary<int, Stack<byte[]>> pools = new Dictionary<int, Stack<byte[]>>();

        public struct TempBuffer : IDisposable
        {
            public byte[] Buffer { get; private set; }

            public TempBuffer(byte[] buffer)
            {
                Buffer = buffer;
            }

            public void Dispose()
            {
                if (Buffer != null)
                {
                    PutBytes(Buffer);
                    Buffer = null;
                }
            }
        }

        /// <summary>
        /// Only the lookup holds the lock, and allocation happens outside it. A pooled array is
        /// handed back with whatever contents it had, so callers must not assume it holds zeros.
        /// </summary>
        static byte[] Take(int length)
        {
            lock (pools)
            {
                Stack<byte[]> stack;
                if (pools.TryGetValue(length, out stack) && stack.Count > 0)
                {
                    return stack.Pop();
                }
            }
            return new byte[length];
        }

        public static TempBuffer GetBytes(int length)
        {
            return new TempBuffer(Take(length));
        }

        /// <summary>
        /// Returns a bare array rather than a TempBuffer, so the caller decides whether to pass it
        /// to PutBytes later.
        /// </summary>
        public static byte[] GetRawCopy(byte[] data)
        {
            byte[] copy = Take(data.Length);
            System.Buffer.BlockCopy(data, 0, copy, 0, data.Length);
            return copy;
        }

        /// <summary>
        /// The copy is sized exactly to the stream's written count, so Buffer.Length equals the
        /// message length.
        /// </summary>
        public static TempBuffer GetCopy(FastOutStream stream)
        {
            byte[] copy = Take(stream.Count);
            stream.CopyTo(copy);
            return new TempBuffer(copy);
        }

        /// <summary>
        /// Arrays are grouped by their exact length, so a later Take only reuses one of the same
        /// size; the stack for a length is created the first time an array of that length is
        /// returned.
        /// </summary>
        public static void PutBytes(byte[] data)
        {
            if (data == null)
            {
                return;
            }
            lock (pools)
            {
                Stack<byte[]> stack;
                if (!pools.TryGetValue(data.Length, out stack))
                {
                    stack = new Stack<byte[]>();
                    pools[data.Length] = stack;
                }
                if (stack.Count < MaxPerLength)
                {
                    stack.Push(data);
                }
            }
        }
    }
}
