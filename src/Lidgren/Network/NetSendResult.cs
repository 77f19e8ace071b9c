namespace Lidgren.Network
{
	/// <summary>
	/// Resulting enumeration when sending a message
	/// </summary>
	public enum NetSendResult
	{
		/// <summary>
		/// Message was dropped immediately since there is no connection to the remote host
		/// </summary>
		FailedNotConnected,

		/// <summary>
		/// Message was successfully sent immediately
		/// </summary>
		Sent,

		/// <summary>
		/// Message was queued for sending
		/// </summary>
		Queued,

		/// <summary>
		/// Message was withheld from sending due to a full queue
		/// </summary>
		Dropped
	}
}
