// Stand-in for Lidgren.Network's NetConnection (the library is not available here): one link to a remote peer with
// its handshake, per-channel sequence numbers, acknowledgement and resending of reliable messages, splitting of
// large reliable messages into datagram-sized fragments, ordering/sequencing on receipt, pings and timeouts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Lidgren.Network
{
    public class NetConnection
    {
        const int FragmentSize = 1200;
        /// <summary>
        /// A single window of unacknowledged datagrams is shared by all channels of the link in
        /// this stub; Lidgren gives each channel its own send window.
        /// </summary>
        const int Window = 512;
        const int Channels = 32;

        readonly NetPeer peer;
        readonly int[] sendSequence = new int[4 * Channels];
        readonly ReceiveChannel[] receivers = new ReceiveChannel[4 * Channels];
        readonly Dictionary<long, Pending> unacked = new Dictionary<long, Pending>();
        readonly Queue<Pending> waiting = new Queue<Pending>();
        readonly List<long> acks = new List<long>();
        double lastReceived;
        double lastPing;
        double nextHandshake;
        int handshakes;
        /// <summary>
        /// Kept private in this stub; Lidgren's NetConnection exposes this estimate as
        /// AverageRoundtripTime.
        /// </summary>
        double roundtrip = 0.1;
        string disconnectReason;
        double disconnectStarted;

        class Pending
        {
            public long Key;
            public byte[] Datagram;
            public double Sent;
            public int Sends;
        }

        internal NetConnection(NetPeer peer, IPEndPoint remote, NetConnectionStatus status)
        {
            this.peer = peer;
            RemoteEndPoint = remote;
            Status = status;
            lastReceived = lastPing = NetPeer.Now;
        }

        public object Tag { get; set; }

        public IPEndPoint RemoteEndPoint { get; }

        public NetConnectionStatus Status { get; private set; }

        // The other side's hail: the connect hail on the accepting side, the approval hail on the connecting side.
        public NetIncomingMessage RemoteHailMessage { get; internal set; }

        public NetOutgoingMessage LocalHailMessage { get; internal set; }

        public void Approve()
        {
            Approve(null);
        }

        public void Approve(NetOutgoingMessage localHail)
        {
            lock (peer.Sync)
            {
                if (Status == NetConnectionStatus.RespondedAwaitingApproval)
                {
                    LocalHailMessage = localHail;
                    Status = NetConnectionStatus.RespondedConnect;
                    Heartbeat(NetPeer.Now);
                }
            }
        }

        public void Deny()
        {
            lock (peer.Sync)
            {
                if (Status == NetConnectionStatus.RespondedAwaitingApproval)
                {
                    SendDisconnect("Connection denied");
                    Status = NetConnectionStatus.Disconnected;
                    peer.Remove(this);
                }
            }
        }

        // A connected link first waits (up to two seconds) for its reliable messages to be acknowledged.
        public void Disconnect(string reason)
        {
            lock (peer.Sync)
            {
                if (Status == NetConnectionStatus.Connected)
                {
                    Status = NetConnectionStatus.Disconnecting;
                    disconnectReason = reason;
                    disconnectStarted = NetPeer.Now;
                }
                else if (Status != NetConnectionStatus.Disconnecting)
                {
                    Finish(reason, true);
                }
            }
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            if (sequenceChannel < 0 || sequenceChannel >= Channels)
            {
                throw new ArgumentOutOfRangeException(nameof(sequenceChannel));
            }
            lock (peer.Sync)
            {
                if (Status != NetConnectionStatus.Connected)
                {
                    return NetSendResult.FailedNotConnected;
                }
                int stream = (int)method * Channels + sequenceChannel;
                int seq = sendSequence[stream]++;
                byte[] payload = msg.ToBytes();
                if (method == NetDeliveryMethod.Unreliable)
                {
                    // Unreliable messages go whole in one datagram, whatever their size.
                    peer.SendRaw(DataPacket(stream, seq, 0, 1, msg.LengthBits, payload, 0, payload.Length), RemoteEndPoint);
                    return NetSendResult.Sent;
                }
                int count = Math.Max(1, (payload.Length + FragmentSize - 1) / FragmentSize);
                for (int i = 0; i < count; i++)
                {
                    int offset = i * FragmentSize;
                    var pending = new Pending
                    {
                        Key = Key(stream, seq, i),
                        Datagram = DataPacket(stream, seq, i, count, msg.LengthBits, payload, offset, Math.Min(FragmentSize, payload.Length - offset))
                    };
                    waiting.Enqueue(pending);
                }
                FillWindow(NetPeer.Now);
                return waiting.Count == 0 ? NetSendResult.Sent : NetSendResult.Queued;
            }
        }

        static long Key(int stream, int seq, int fragment)
        {
            return ((long)stream << 48) | ((long)(uint)seq << 16) | (ushort)fragment;
        }

        static byte[] DataPacket(int stream, int seq, int fragment, int count, int bits, byte[] payload, int offset, int length)
        {
            var packet = NetPeer.NewPacket(PacketType.Data);
            // This layout (16-bit stream, 32-bit sequence, fragment index and count, bit length,
            // then the bytes) belongs to this stub and is not Lidgren's wire format, so these
            // datagrams are understood only by a peer running the same stub.
            packet.Write((short)stream);
            packet.Write(seq);
            packet.Write((short)fragment);
            packet.Write((short)count);
            packet.Write(bits);
            byte[] part = new byte[length];
            Buffer.BlockCopy(payload, offset, part, 0, length);
            packet.Write(part);
            return packet.ToBytes();
        }

        void FillWindow(double now)
        {
            while (waiting.Count > 0 && unacked.Count < Window)
            {
                var pending = waiting.Dequeue();
                pending.Sent = now;
                pending.Sends = 1;
                unacked[pending.Key] = pending;
                peer.SendRaw(pending.Datagram, RemoteEndPoint);
            }
        }

        internal static NetIncomingMessage ReadHail(NetBuffer packet, NetConnection conn)
        {
            if (packet.ReadByte() == 0)
            {
                return null;
            }
            int bits = packet.ReadInt32();
            var hail = new NetIncomingMessage(NetIncomingMessageType.Data, conn, conn.RemoteEndPoint);
            hail.Write(packet.ReadBytes((bits + 7) >> 3));
            hail.LengthBits = bits;
            return hail;
        }

        static void WriteHail(NetBuffer packet, NetOutgoingMessage hail)
        {
            packet.Write((byte)(hail == null ? 0 : 1));
            if (hail != null)
            {
                packet.Write(hail.LengthBits);
                packet.Write(hail.ToBytes());
            }
        }

        void SendDisconnect(string reason)
        {
            var packet = NetPeer.NewPacket(PacketType.Disconnect);
            packet.Write(reason);
            byte[] datagram = packet.ToBytes();
            // Not acknowledged: sent three times; if all are lost the other side times out.
            for (int i = 0; i < 3; i++)
            {
                peer.SendRaw(datagram, RemoteEndPoint);
            }
        }

        void Send(PacketType type)
        {
            peer.SendRaw(NetPeer.NewPacket(type).ToBytes(), RemoteEndPoint);
        }

        void ReportStatus(string reason)
        {
            var msg = new NetIncomingMessage(NetIncomingMessageType.StatusChanged, this, RemoteEndPoint);
            msg.Write((byte)Status);
            msg.Write(reason);
            peer.Deliver(msg);
        }

        void SetConnected()
        {
            Status = NetConnectionStatus.Connected;
            ReportStatus("Connected");
        }

        internal void Finish(string reason, bool tellRemote)
        {
            if (Status == NetConnectionStatus.Disconnected)
            {
                return;
            }
            if (tellRemote)
            {
                SendDisconnect(reason);
            }
            Status = NetConnectionStatus.Disconnected;
            unacked.Clear();
            waiting.Clear();
            peer.Remove(this);
            ReportStatus(reason);
        }

        // Called by the network thread, with the peer locked, for each datagram from this connection's endpoint.
        internal void Receive(PacketType type, NetBuffer packet, double now)
        {
            lastReceived = now;
            switch (type)
            {
                case PacketType.ConnectResponse:
                    if (Status == NetConnectionStatus.InitiatedConnect)
                    {
                        RemoteHailMessage = ReadHail(packet, this);
                        SetConnected();
                    }
                    if (Status == NetConnectionStatus.Connected)
                    {
                        Send(PacketType.ConnectionEstablished);
                    }
                    break;
                case PacketType.Connect:
                    if (Status == NetConnectionStatus.RespondedConnect)
                    {
                        SendHandshake();
                    }
                    break;
                case PacketType.ConnectionEstablished:
                    if (Status == NetConnectionStatus.RespondedConnect)
                    {
                        SetConnected();
                    }
                    break;
                case PacketType.Data:
                    if (Status == NetConnectionStatus.RespondedConnect)
                    {
                        SetConnected();
                    }
                    if (Status == NetConnectionStatus.Connected || Status == NetConnectionStatus.Disconnecting)
                    {
                        ReceiveData(packet);
                    }
                    break;
                case PacketType.Ack:
                    while (packet.Position < packet.LengthBits)
                    {
                        Pending pending;
                        if (unacked.Remove(packet.ReadInt64(), out pending) && pending.Sends == 1)
                        {
                            roundtrip = roundtrip * 0.8 + (now - pending.Sent) * 0.2;
                        }
                    }
                    FillWindow(now);
                    break;
                case PacketType.Ping:
                    var pong = NetPeer.NewPacket(PacketType.Pong);
                    pong.Write(packet.ReadInt64());
                    peer.SendRaw(pong.ToBytes(), RemoteEndPoint);
                    break;
                case PacketType.Pong:
                    roundtrip = roundtrip * 0.7 + (now - BitConverter.Int64BitsToDouble(packet.ReadInt64())) * 0.3;
                    break;
                case PacketType.Disconnect:
                    Finish(packet.ReadString(), false);
                    break;
            }
        }

        void ReceiveData(NetBuffer packet)
        {
            int stream = packet.ReadInt16();
            int seq = packet.ReadInt32();
            int fragment = (ushort)packet.ReadInt16();
            int count = (ushort)packet.ReadInt16();
            int bits = packet.ReadInt32();
            byte[] part = packet.ReadBytes(packet.LengthBytes - packet.PositionInBytes);
            if (stream < 0 || stream >= receivers.Length || fragment >= count)
            {
                return;
            }
            var method = (NetDeliveryMethod)(stream / Channels);
            if (method != NetDeliveryMethod.Unreliable)
            {
                acks.Add(Key(stream, seq, fragment));
            }
            var receiver = receivers[stream] ?? (receivers[stream] = new ReceiveChannel());
            byte[] whole = receiver.Assemble(method, seq, fragment, count, part);
            if (whole == null)
            {
                return;
            }
            var msg = new NetIncomingMessage(NetIncomingMessageType.Data, this, RemoteEndPoint);
            msg.SequenceChannel = stream % Channels;
            msg.Write(whole);
            msg.LengthBits = bits;
            receiver.Accept(method, seq, msg, peer);
        }

        void SendHandshake()
        {
            NetBuffer packet;
            if (Status == NetConnectionStatus.InitiatedConnect)
            {
                packet = NetPeer.NewPacket(PacketType.Connect);
                packet.Write(peer.Configuration.AppIdentifier);
            }
            else
            {
                packet = NetPeer.NewPacket(PacketType.ConnectResponse);
            }
            WriteHail(packet, LocalHailMessage);
            peer.SendRaw(packet.ToBytes(), RemoteEndPoint);
        }

        // Called by the network thread (and right after a connect or approval), with the peer locked.
        internal void Heartbeat(double now)
        {
            var config = peer.Configuration;
            if (now - lastReceived > config.ConnectionTimeout)
            {
                Finish("Connection timed out", true);
                return;
            }
            if (Status == NetConnectionStatus.InitiatedConnect || Status == NetConnectionStatus.RespondedConnect)
            {
                if (now >= nextHandshake)
                {
                    if (handshakes >= config.MaximumHandshakeAttempts)
                    {
                        Finish("Failed to establish connection - no response from remote host", true);
                        return;
                    }
                    handshakes++;
                    // Handshakes repeat on a fixed one-second interval in this stub; Lidgren takes
                    // this interval from NetPeerConfiguration.ResendHandshakeInterval.
                    nextHandshake = now + 1;
                    SendHandshake();
                }
            }
            else if (Status == NetConnectionStatus.Connected || Status == NetConnectionStatus.Disconnecting)
            {
                double resendDelay = Math.Max(0.03, roundtrip * 2.5);
                foreach (var pending in unacked.Values)
                {
                    if (now - pending.Sent > resendDelay)
                    {
                        pending.Sent = now;
                        pending.Sends++;
                        peer.SendRaw(pending.Datagram, RemoteEndPoint);
                    }
                }
                if (now - lastPing > config.PingInterval)
                {
                    lastPing = now;
                    var ping = NetPeer.NewPacket(PacketType.Ping);
                    ping.Write(BitConverter.DoubleToInt64Bits(now));
                    peer.SendRaw(ping.ToBytes(), RemoteEndPoint);
                }
                if (Status == NetConnectionStatus.Disconnecting && ((unacked.Count == 0 && waiting.Count == 0) || now - disconnectStarted > 2))
                {
                    Finish(disconnectReason, true);
                    return;
                }
            }
            for (int start = 0; start < acks.Count; start += 150)
            {
                var packet = NetPeer.NewPacket(PacketType.Ack);
                for (int i = start; i < acks.Count && i < start + 150; i++)
                {
                    packet.Write(acks[i]);
                }
                peer.SendRaw(packet.ToBytes(), RemoteEndPoint);
            }
            acks.Clear();
        }

        // Receiving state of one (delivery method, channel) stream: fragments being joined, and which sequence
        // numbers were delivered, so duplicates are dropped, sequenced drops older ones and ordered waits for gaps.
        class ReceiveChannel
        {
            readonly Dictionary<int, byte[][]> parts = new Dictionary<int, byte[][]>();
            readonly HashSet<int> delivered = new HashSet<int>();
            readonly Dictionary<int, NetIncomingMessage> held = new Dictionary<int, NetIncomingMessage>();
            int next;

            public byte[] Assemble(NetDeliveryMethod method, int seq, int fragment, int count, byte[] part)
            {
                if (method != NetDeliveryMethod.Unreliable && (seq < next || delivered.Contains(seq) || held.ContainsKey(seq)))
                {
                    return null;
                }
                if (count == 1)
                {
                    return part;
                }
                byte[][] fragments;
                if (!parts.TryGetValue(seq, out fragments) || fragments.Length != count)
                {
                    parts[seq] = fragments = new byte[count][];
                }
                fragments[fragment] = part;
                int total = 0;
                foreach (var f in fragments)
                {
                    if (f == null)
                    {
                        return null;
                    }
                    total += f.Length;
                }
                parts.Remove(seq);
                byte[] whole = new byte[total];
                int offset = 0;
                foreach (var f in fragments)
                {
                    Buffer.BlockCopy(f, 0, whole, offset, f.Length);
                    offset += f.Length;
                }
                return whole;
            }

            public void Accept(NetDeliveryMethod method, int seq, NetIncomingMessage msg, NetPeer peer)
            {
                switch (method)
                {
                    case NetDeliveryMethod.Unreliable:
                        peer.Deliver(msg);
                        break;
                    case NetDeliveryMethod.ReliableUnordered:
                        delivered.Add(seq);
                        while (delivered.Remove(next))
                        {
                            next++;
                        }
                        peer.Deliver(msg);
                        break;
                    case NetDeliveryMethod.ReliableSequenced:
                        next = seq + 1;
                        parts.Keys.Where(k => k < next).ToList().ForEach(k => parts.Remove(k));
                        peer.Deliver(msg);
                        break;
                    case NetDeliveryMethod.ReliableOrdered:
                        held[seq] = msg;
                        while (held.Remove(next, out msg))
                        {
                            next++;
                            peer.Deliver(msg);
                        }
                        break;
                }
            }
        }
    }
}
