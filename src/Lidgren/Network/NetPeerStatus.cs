namespace Lidgren.Network
{
	/// <summary>
	/// Current socket status
	/// </summary>
	public enum NetPeerStatus
	{
		/// <summary>
		/// NetPeer is not running; socket is not bound
		/// </summary>
		NotRunning = 0,

		/// <summary>
		/// NetPeer.Start() was called, but config has not been locked yet
		/// </summary>
		Starting,

		/// <summary>
		/// Socket is bound, listening and can make and accept connections
		/// </summary>
		Running,

		/// <summary>
		/// NetPeer.Shutdown() was called, eventually it will change to NotRunning
		/// </summary>
		ShutdownRequested
	}
}
