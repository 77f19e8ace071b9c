// Stand-in for Lidgren.Network's configuration, enums and NetUtility (the library is not available here): what the
// game sets on a peer before Start, and the message kinds, connection states and delivery methods it switches on.
using System.Net;

namespace Lidgren.Network
{
    public enum NetIncomingMessageType
    {
        Data,
        StatusChanged,
        ConnectionApproval,
        NatIntroductionSuccess,
        DebugMessage,
        VerboseDebugMessage,
        WarningMessage,
        ErrorMessage
    }

    public enum NetConnectionStatus
    {
        None,
        InitiatedConnect,
        RespondedAwaitingApproval,
        RespondedConnect,
        Connected,
        Disconnecting,
        Disconnected
    }

    // Reliable methods are resent until acknowledged; sequenced drops messages older than the newest delivered on the
    // channel; ordered holds back later messages until the earlier ones have arrived.
    public enum NetDeliveryMethod
    {
        Unreliable,
        ReliableUnordered,
        ReliableSequenced,
        ReliableOrdered
    }

    public class NetPeerConfiguration
    {
        int enabledTypes = (1 << (int)NetIncomingMessageType.Data) | (1 << (int)NetIncomingMessageType.StatusChanged)
            | (1 << (int)NetIncomingMessageType.DebugMessage) | (1 << (int)NetIncomingMessageType.WarningMessage)
            | (1 << (int)NetIncomingMessageType.ErrorMessage);

        // Not set by the game: the socket binds to any address on a free port, pings go out every second and a peer
        // that sends nothing for 25 seconds is reported disconnected.
        internal IPAddress LocalAddress = IPAddress.Any;
        internal int Port;
        internal float PingInterval = 1f;
        internal float ConnectionTimeout = 25f;

        public NetPeerConfiguration(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
        }

        // Peers talk only to peers with the same identifier.
        internal string AppIdentifier { get; }

        public bool AcceptIncomingConnections { get; set; }

        // Connect (and approval response) datagrams are sent once a second, this many times, before giving up.
        public int MaximumHandshakeAttempts { get; set; } = 5;

        public void EnableMessageType(NetIncomingMessageType type)
        {
            enabledTypes |= 1 << (int)type;
        }

        internal bool IsMessageTypeEnabled(NetIncomingMessageType type)
        {
            return (enabledTypes & (1 << (int)type)) != 0;
        }
    }

    public static class NetUtility
    {
        // The game runs on this machine only: its own address is loopback.
        public static IPAddress GetMyAddress(out IPAddress mask)
        {
            mask = new IPAddress(new byte[] { 255, 0, 0, 0 });
            return IPAddress.Loopback;
        }
    }
}
