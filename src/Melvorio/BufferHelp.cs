/*
 * Gives a length-limited view over an input ring: SlicedBuffer pairs a ring with a Length capped
 * at the ring's own length, and BufferSlice narrows an existing view further.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Melvorio
{
    public class BufferHelp
    {
        public static TypedArrayPools<GameInputFrame> gifpools = new TypedArrayPools<GameInputFrame>();

        public static SlicedBuffer BufferSlice(SlicedBuffer buffer, int sliceSize)
        {
            return new SlicedBuffer(buffer, sliceSize);
        }

        public struct SlicedBuffer
        {
            InputRing ring;
            public int Length { get; private set; }
            public SlicedBuffer(InputRing ring, int length)
            {
                this.ring = ring;
                this.Length = Mathf.Min(length, ring.Length);
            }
            public SlicedBuffer(SlicedBuffer slice, int length)
            {
                ring = slice.ring;
                // Caps to the smallest of the request, the source slice and the ring, so a slice
                // of 10 taken from a 6-long slice of a 30-frame ring gets Length 6.
                this.Length = Mathf.Min(Mathf.Min(length, slice.Length), ring.Length);
            }
            public GameInputFrame this[int index]
            {
                get { return ring[index]; }
            }

            public void DerefArray()
            {
                ring = null;
            }
        }
    }
}
