namespace Lidgren.Network
{
	/// <summary>
	/// Enumeration of how unreliable messages should be handled if they are too large to fit in a single packet
	/// </summary>
	public enum NetUnreliableSizeBehaviour
	{
		/// <summary>
		/// Always send unreliable messages immediately as soon as SendMessage() is called (if it fits within MTU)
		/// </summary>
		IgnoreMTU = 0,

		/// <summary>
		/// If an unreliable message is too large to fit within MTU, delay it as if it was sent as Normal reliability (used with speed/reliability trade-off)
		/// </summary>
		NormalFragmentation = 1,

		/// <summary>
		/// If an unreliable message is too large to fit within MTU, drop any remaining data (voice data, for instance)
		/// </summary>
		DropAboveMTU = 2
	}
}
