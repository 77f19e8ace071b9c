// Stand-in for the game's relay server (not in src; RelayClient talks to it): a Lidgren peer on loopback that admits
// clients whose hail is (version 1, token, user id), pairs clients by token, tells each of the others' arrival and
// departure on channel 0 and passes data sent on channel 1 to the others in the same token's room.
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Lidgren.Network;

namespace RelayServer
{
    public sealed class RelayServerStandIn
    {
        // RelayClient.ClientVersion, and the values of RelayServer.Messages.ServerMessage (Joined, Left).
        const int ClientVersion = 1;
        const byte Joined = 0;
        const byte Left = 1;

        readonly NetPeer peer;
        readonly Dictionary<NetConnection, Member> members = new Dictionary<NetConnection, Member>();
        int nextId;

        class Member
        {
            public string Token;
            public long UserId;
            public int Id;
        }

        RelayServerStandIn(int port)
        {
            var config = new NetPeerConfiguration("solvonor-relay");
            config.AcceptIncomingConnections = true;
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
            config.LocalAddress = IPAddress.Loopback;
            config.Port = port;
            peer = new NetPeer(config);
            peer.Start();
            new Thread(Run) { IsBackground = true, Name = "Relay server stand-in" }.Start();
        }

        // Starts a relay on 127.0.0.1:port (0 = any free port; Port tells which).
        public static RelayServerStandIn Start(int port)
        {
            return new RelayServerStandIn(port);
        }

        public int Port { get { return peer.Port; } }

        public void Stop()
        {
            peer.Shutdown("relay stopped");
        }

        void Run()
        {
            while (peer.Status == NetPeerStatus.Running)
            {
                var msg = peer.WaitMessage(200);
                if (msg != null)
                {
                    Handle(msg);
                }
            }
        }

        void Handle(NetIncomingMessage msg)
        {
            var conn = msg.SenderConnection;
            Member member;
            switch (msg.MessageType)
            {
                case NetIncomingMessageType.ConnectionApproval:
                    try
                    {
                        if (msg.ReadVariableInt32() == ClientVersion)
                        {
                            conn.Tag = new Member { Token = msg.ReadString(), UserId = msg.ReadVariableInt64(), Id = ++nextId };
                            conn.Approve();
                            return;
                        }
                    }
                    catch (System.InvalidOperationException)
                    {
                        // A hail too short to hold version, token and user id.
                    }
                    conn.Deny();
                    break;
                case NetIncomingMessageType.StatusChanged:
                    member = (Member)conn.Tag;
                    var status = (NetConnectionStatus)msg.ReadByte();
                    if (status == NetConnectionStatus.Connected)
                    {
                        foreach (var other in members)
                        {
                            if (other.Value.Token == member.Token)
                            {
                                SendJoined(other.Key, member);
                                SendJoined(conn, other.Value);
                            }
                        }
                        members[conn] = member;
                    }
                    else if (status == NetConnectionStatus.Disconnected && members.Remove(conn))
                    {
                        foreach (var other in members)
                        {
                            if (other.Value.Token == member.Token)
                            {
                                var left = peer.CreateMessage();
                                left.Write(Left);
                                left.WriteVariableInt64(member.UserId);
                                other.Key.SendMessage(left, NetDeliveryMethod.ReliableOrdered, 0);
                            }
                        }
                    }
                    break;
                case NetIncomingMessageType.Data:
                    if (msg.SequenceChannel == 1 && members.TryGetValue(conn, out member))
                    {
                        byte[] data = msg.ReadBytes(msg.LengthBytes);
                        foreach (var other in members)
                        {
                            if (other.Key != conn && other.Value.Token == member.Token)
                            {
                                var copy = peer.CreateMessage();
                                copy.Write(data);
                                other.Key.SendMessage(copy, NetDeliveryMethod.ReliableOrdered, 1);
                            }
                        }
                    }
                    break;
            }
        }

        void SendJoined(NetConnection to, Member who)
        {
            var joined = peer.CreateMessage();
            joined.Write(Joined);
            joined.WriteVariableInt32(who.Id);
            joined.WriteVariableInt64(who.UserId);
            to.SendMessage(joined, NetDeliveryMethod.ReliableOrdered, 0);
        }
    }
}
