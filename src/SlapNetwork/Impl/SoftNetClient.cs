using Lidgren.Network;

namespace SlapNetwork.Impl
{
    /// <summary>
    /// The client's one peer: its server connection plus the direct peer connections it accepts
    /// and makes on the same socket.
    /// </summary>
    public class SoftNetClient : NetClient
    {
        public SoftNetClient(NetPeerConfiguration config) : base(config)
        {
        }
    }
}
