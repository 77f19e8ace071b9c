using System.Net.Sockets;

namespace Lidgren.Network
{
	/// <summary>
	/// If a class implements this, it will be noticed when sending keepalives
	/// </summary>
	public interface IExternalKeepAlive
	{
		/// <summary>
		/// Called periodically to keep connections alive (such as NAT)
		/// </summary>
		void Heartbeat(Socket socket);
	}
}
