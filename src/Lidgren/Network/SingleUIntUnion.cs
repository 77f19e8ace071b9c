/*
 * Both fields sit at offset 0, so setting SingleValue exposes the same 32 bits through UIntValue.
 */
using System;
using System.Runtime.InteropServices;

namespace Lidgren.Network
{
	[StructLayout(LayoutKind.Explicit)]
	public struct SingleUIntUnion
	{
		[FieldOffset(0)]
		public float SingleValue;

		[FieldOffset(0)][CLSCompliant(false)]
		public UInt32 UIntValue;
	}
}
