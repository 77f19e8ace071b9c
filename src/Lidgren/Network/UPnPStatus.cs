namespace Lidgren.Network
{
	/// <summary>
	/// UPnP status enumeration
	/// </summary>
	public enum UPnPStatus
	{
		/// <summary>
		/// Currently discovering UPnP devices
		/// </summary>
		Discovering,

		/// <summary>
		/// No gateway found
		/// </summary>
		NotAvailable,

		/// <summary>
		/// Gateway found; port forwarding applied
		/// </summary>
		Available
	}
}
