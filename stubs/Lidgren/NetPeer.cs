// Stand-in for Lidgren.Network's NetPeer and NetClient (the library is not available here): a UDP socket with a
// background network thread that runs the handshake, acknowledgements, resends, pings and timeouts, and a
// thread-safe queue of incoming messages. The wire format is this stand-in's own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
    internal enum PacketType
    {
        Connect,
        ConnectResponse,
        ConnectionEstablished,
        Disconnect,
        Data,
        Ack,
        Ping,
        Pong,
        NatPunch
    }

    public class NetPeer
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        internal readonly object Sync = new object();
        internal readonly NetPeerConfiguration Configuration;
        internal NetConnection FirstConnection;

        readonly object socketLock = new object();
        readonly Dictionary<IPEndPoint, NetConnection> connections = new Dictionary<IPEndPoint, NetConnection>();
        readonly Queue<NetIncomingMessage> incoming = new Queue<NetIncomingMessage>();
        readonly List<Punch> punches = new List<Punch>();
        bool paused;

        class Punch
        {
            public byte[] Datagram;
            public IPEndPoint Target;
            public int Left;
            public double Next;
        }

        public NetPeer(NetPeerConfiguration config)
        {
            Configuration = config;
        }

        internal static double Now { get { return clock.Elapsed.TotalSeconds; } }

        public NetPeerStatus Status { get; private set; }

        public Socket Socket { get; private set; }

        public int SocketPort { get { return Socket == null ? 0 : ((IPEndPoint)Socket.LocalEndPoint).Port; } }

        public int Port { get { return SocketPort; } }

        // While true the network thread does not read the socket, so the game can use it (a STUN query).
        public bool PauseNetworkLoop
        {
            get { return paused; }
            set
            {
                lock (socketLock)
                {
                    paused = value;
                }
            }
        }

        public void Start()
        {
            if (Status != NetPeerStatus.NotRunning)
            {
                return;
            }
            Status = NetPeerStatus.Starting;
            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            Socket.ReceiveBufferSize = 1 << 20;
            Socket.Bind(new IPEndPoint(Configuration.LocalAddress, Configuration.Port));
            Status = NetPeerStatus.Running;
            new Thread(NetworkLoop) { IsBackground = true, Name = "Lidgren stand-in" }.Start();
        }

        public void Shutdown(string reason)
        {
            lock (Sync)
            {
                if (Status != NetPeerStatus.Running)
                {
                    return;
                }
                foreach (var conn in new List<NetConnection>(connections.Values))
                {
                    conn.Finish(reason, true);
                }
                Status = NetPeerStatus.ShutdownRequested;
            }
        }

        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage();
        }

        public NetOutgoingMessage CreateMessage(int initialCapacity)
        {
            // initialCapacity is ignored here and every message starts empty; in Lidgren it sizes
            // the new message's buffer up front, so only allocation differs, not what the message
            // holds.
            return new NetOutgoingMessage();
        }

        public NetConnection Connect(IPEndPoint remoteEndPoint, NetOutgoingMessage hailMessage)
        {
            lock (Sync)
            {
                if (Status != NetPeerStatus.Running)
                {
                    throw new InvalidOperationException("Start the peer before connecting");
                }
                NetConnection conn;
                if (connections.TryGetValue(remoteEndPoint, out conn))
                {
                    // An endpoint that already has a connection, in any state, gives that same
                    // connection back here; Lidgren throws a NetException when a connection to
                    // that endpoint is already established.
                    return conn;
                }
                conn = new NetConnection(this, remoteEndPoint, NetConnectionStatus.InitiatedConnect);
                conn.LocalHailMessage = hailMessage;
                connections[remoteEndPoint] = conn;
                if (FirstConnection == null)
                {
                    FirstConnection = conn;
                }
                conn.Heartbeat(Now);
                return conn;
            }
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method)
        {
            return recipient.SendMessage(msg, method, 0);
        }

        public NetConnection GetConnection(IPEndPoint endPoint)
        {
            lock (Sync)
            {
                NetConnection conn;
                return connections.TryGetValue(endPoint, out conn) ? conn : null;
            }
        }

        // Sends a punch datagram (a few times, half a second apart) to each given endpoint of the other peer. A peer
        // that receives a punch from the host side reports NatIntroductionSuccess with the token, sender = puncher.
        public void ManualNATIntroduction(bool host, string token, IPEndPoint local, IPEndPoint remote)
        {
            var packet = NewPacket(PacketType.NatPunch);
            packet.Write(Configuration.AppIdentifier);
            packet.Write((byte)(host ? 1 : 0));
            packet.Write(token);
            byte[] datagram = packet.ToBytes();
            lock (Sync)
            {
                if (local != null)
                {
                    punches.Add(new Punch { Datagram = datagram, Target = local, Left = 5 });
                }
                if (remote != null && !remote.Equals(local))
                {
                    punches.Add(new Punch { Datagram = datagram, Target = remote, Left = 5 });
                }
            }
        }

        public NetIncomingMessage ReadMessage()
        {
            lock (incoming)
            {
                return incoming.Count > 0 ? incoming.Dequeue() : null;
            }
        }

        public bool ReadMessage(out NetIncomingMessage message)
        {
            message = ReadMessage();
            return message != null;
        }

        public NetIncomingMessage WaitMessage(int maxMillis)
        {
            var deadline = Now + maxMillis / 1000.0;
            lock (incoming)
            {
                while (incoming.Count == 0)
                {
                    int left = (int)((deadline - Now) * 1000);
                    if (left <= 0)
                    {
                        return null;
                    }
                    Monitor.Wait(incoming, left);
                }
                return incoming.Dequeue();
            }
        }

        // Messages are not pooled here; the garbage collector takes them back.
        public void Recycle(NetIncomingMessage msg)
        {
        }

        internal static NetBuffer NewPacket(PacketType type)
        {
            var packet = new NetBuffer();
            packet.Write((byte)type);
            return packet;
        }

        internal void SendRaw(byte[] datagram, IPEndPoint target)
        {
            try
            {
                Socket.SendTo(datagram, target);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        internal void Deliver(NetIncomingMessage msg)
        {
            if (!Configuration.IsMessageTypeEnabled(msg.MessageType))
            {
                return;
            }
            lock (incoming)
            {
                incoming.Enqueue(msg);
                Monitor.PulseAll(incoming);
            }
        }

        internal void Remove(NetConnection conn)
        {
            NetConnection current;
            if (connections.TryGetValue(conn.RemoteEndPoint, out current) && current == conn)
            {
                connections.Remove(conn.RemoteEndPoint);
            }
        }

        void NetworkLoop()
        {
            byte[] buffer = new byte[65536];
            while (Status == NetPeerStatus.Running)
            {
                try
                {
                    if (paused)
                    {
                        Thread.Sleep(5);
                    }
                    else if (Socket.Poll(5000, SelectMode.SelectRead))
                    {
                        lock (socketLock)
                        {
                            // At most 200 datagrams before the heartbeat, so acknowledgements go out under load too.
                            for (int i = 0; i < 200 && !paused && Socket.Poll(0, SelectMode.SelectRead); i++)
                            {
                                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                                int length = Socket.ReceiveFrom(buffer, ref from);
                                lock (Sync)
                                {
                                    HandlePacket(buffer, length, (IPEndPoint)from);
                                }
                            }
                        }
                    }
                    lock (Sync)
                    {
                        Heartbeat();
                    }
                }
                catch (SocketException)
                {
                }
                catch (Exception e)
                {
                    var error = new NetIncomingMessage(NetIncomingMessageType.ErrorMessage, null, null);
                    error.Write(e.ToString());
                    Deliver(error);
                }
            }
            Socket.Close();
            Status = NetPeerStatus.NotRunning;
        }

        void Heartbeat()
        {
            double now = Now;
            foreach (var conn in new List<NetConnection>(connections.Values))
            {
                conn.Heartbeat(now);
            }
            for (int i = punches.Count - 1; i >= 0; i--)
            {
                var punch = punches[i];
                if (now >= punch.Next)
                {
                    SendRaw(punch.Datagram, punch.Target);
                    punch.Next = now + 0.5;
                    if (--punch.Left == 0)
                    {
                        punches.RemoveAt(i);
                    }
                }
            }
        }

        void HandlePacket(byte[] buffer, int length, IPEndPoint from)
        {
            var packet = new NetBuffer();
            byte[] bytes = new byte[length];
            Buffer.BlockCopy(buffer, 0, bytes, 0, length);
            packet.Write(bytes);
            try
            {
                var type = (PacketType)packet.ReadByte();
                NetConnection conn;
                connections.TryGetValue(from, out conn);
                if (type == PacketType.Connect || type == PacketType.NatPunch)
                {
                    if (packet.ReadString() != Configuration.AppIdentifier)
                    {
                        return;
                    }
                    if (type == PacketType.NatPunch)
                    {
                        bool fromHost = packet.ReadByte() != 0;
                        if (fromHost)
                        {
                            var success = new NetIncomingMessage(NetIncomingMessageType.NatIntroductionSuccess, null, from);
                            success.Write(packet.ReadString());
                            Deliver(success);
                        }
                        return;
                    }
                    if (conn == null)
                    {
                        Accept(from, packet);
                        return;
                    }
                }
                if (conn != null)
                {
                    conn.Receive(type, packet, Now);
                }
            }
            catch (InvalidOperationException)
            {
                // A datagram too short for its header: not one of ours.
            }
        }

        void Accept(IPEndPoint from, NetBuffer packet)
        {
            if (!Configuration.AcceptIncomingConnections)
            {
                var refusal = NewPacket(PacketType.Disconnect);
                refusal.Write("Connection refused: not accepting incoming connections");
                SendRaw(refusal.ToBytes(), from);
                return;
            }
            var conn = new NetConnection(this, from, NetConnectionStatus.RespondedAwaitingApproval);
            var hail = NetConnection.ReadHail(packet, conn);
            conn.RemoteHailMessage = hail;
            connections[from] = conn;
            if (Configuration.IsMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval))
            {
                // The approval message carries its own copy of the hail, so reading one does not move the other.
                var approval = new NetIncomingMessage(NetIncomingMessageType.ConnectionApproval, conn, from);
                if (hail != null)
                {
                    approval.Write(hail.ToBytes());
                    approval.LengthBits = hail.LengthBits;
                }
                Deliver(approval);
            }
            else
            {
                conn.Approve();
            }
        }
    }

    public class NetClient : NetPeer
    {
        NetConnection serverConnection;

        public NetClient(NetPeerConfiguration config) : base(config)
        {
        }

        // The connection made by the first Connect, unless the game sets another one.
        public NetConnection ServerConnection
        {
            // In Lidgren this property has no setter and stays null until the handshake completes,
            // with ConnectionStatus then reporting InitiatedConnect from the pending handshake;
            // here it gives the connection from the first Connect at once, so ConnectionStatus
            // reads that connection's status from the start.
            get { return serverConnection ?? FirstConnection; }
            set { serverConnection = value; }
        }

        public NetConnectionStatus ConnectionStatus
        {
            get { return ServerConnection == null ? NetConnectionStatus.Disconnected : ServerConnection.Status; }
        }

        public void Disconnect(string reason)
        {
            if (ServerConnection != null)
            {
                ServerConnection.Disconnect(reason);
            }
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method)
        {
            return SendMessage(msg, method, 0);
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            return ServerConnection == null ? NetSendResult.FailedNotConnected : ServerConnection.SendMessage(msg, method, sequenceChannel);
        }
    }
}
