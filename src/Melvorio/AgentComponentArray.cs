/*
 * Pooled storage for struct components addressed by integer index, with one bit per slot in
 * occupied marking taken slots. TakeIndex claims the lowest free slot and doubles capacity when
 * every slot is taken. ReleaseIndex resets a slot to default and frees it. AccessIndex returns a
 * ref into cmps for in-place edits, but growth replaces cmps, so refs taken earlier point into the
 * old array.
 */
using UnityEngine;

namespace Melvorio
{
	public class AgentComponentArray<T> where T : struct
	{
		public AgentComponentArray(int initialCapacity)
		{
			this.cmps = new T[initialCapacity];
			for (int i = 0; i < initialCapacity; i++)
			{
				this.cmps[i] = default(T);
			}
			// The bitmap size rounds up to whole bytes: 10 slots need 2 bytes, and 16 slots also
			// need 2.
			this.occupied = new byte[initialCapacity / 8 + ((initialCapacity % 8 == 0) ? 0 : 1)];
			this.cap = initialCapacity;
		}

		public int TakeIndex()
		{
			for (int i = 0; i < this.occupied.Length; i++)
			{
				byte b = this.occupied[i];
				if (b < byte.MaxValue)
				{
					// The cap bound keeps padding bits in the last byte from being handed out, for
					// example bits 10 to 15 when cap is 10.
					for (int j = 0; j < 8 && i * 8 + j < this.cap; j++)
					{
						if (!ByteUtility.GetBit(b, j))
						{
							this.occupied[i] = ByteUtility.SetBit(b, j, true);
							return i * 8 + j;
						}
					}
				}
			}
			return this.IncreaseCapacity();
		}

		private int IncreaseCapacity()
		{
			int oldCap = this.cap;
			this.cap *= 2;
			T[] oldCmps = this.cmps;
			byte[] oldOccupied = this.occupied;
			this.cmps = new T[this.cap];
			for (int i = 0; i < this.cap; i++)
			{
				if (i < oldCap)
				{
					this.cmps[i] = oldCmps[i];
				}
				else
				{
					this.cmps[i] = default(T);
				}
			}
			this.occupied = new byte[this.cap / 8 + ((this.cap % 8 == 0) ? 0 : 1)];
			for (int j = 0; j < oldOccupied.Length; j++)
			{
				this.occupied[j] = oldOccupied[j];
			}
			// After copying, the first clear bit is the first new slot. Growing from cap 10 to 20
			// returns index 10.
			for (int k = 0; k < this.occupied.Length; k++)
			{
				byte b = this.occupied[k];
				if (b < byte.MaxValue)
				{
					for (int l = 0; l < 8; l++)
					{
						if (!ByteUtility.GetBit(b, l))
						{
							this.occupied[k] = ByteUtility.SetBit(b, l, true);
							return k * 8 + l;
						}
					}
				}
			}
			return -1;
		}

		public void ReleaseIndex(int index)
		{
			if (index < 0 || index >= this.cmps.Length)
			{
				return;
			}
			this.cmps[index] = default(T);
			this.occupied[index / 8] = ByteUtility.SetBit(this.occupied[index / 8], index % 8, false);
		}

		public bool Taken(int index)
		{
			return index >= 0 && index < this.cmps.Length && ByteUtility.GetBit(this.occupied[index / 8], index % 8);
		}

		/// <summary>
		/// An out-of-range index returns a ref to one shared fallback field, so writes through it
		/// touch no slot. The occupied bits are not checked.
		/// </summary>
		public ref T AccessIndex(int index)
		{
			if (index >= 0 && index < this.cmps.Length)
			{
				return ref this.cmps[index];
			}
			return ref this.accessWhenInaccessible;
		}

		public T[] cmps;

		private byte[] occupied;

		private int cap;

		private T accessWhenInaccessible;
	}
}
