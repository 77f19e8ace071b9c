/*
 * Exercises the networking layer end to end inside one process: two STUN-negotiated Lidgren peers
 * trading messages, two relay clients sharing a room, message serialization with and without
 * encryption, and a client's handshake, transactions and file upload against a small in-test
 * master server. Every asynchronous step is a Job whose callbacks fire as frames are pumped, so
 * each test starts a Job, stores its result in a local from Then or Catch, and spins PumpUntil
 * until that local is set. Networked tests reset the frame loop first and stop the peers or
 * servers they started in finally or using blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Lidgren.Network;
using P2PTest;
using Quatevik.Async;
using RelayServer;
using RelayServer.Client;
using SlapNetwork;
using SlapNetwork.Impl;
using SlapNetwork.Messages;
using SlapNetwork.Messages.Client;
using SlapNetwork.Messages.Server;
using SlapNetwork.STUN;
using Xunit;

namespace Game.Tests
{
    public class NetworkTests
    {
        // Runs frames (the network pump's work and waits) until done, for at most the given seconds.
        static void PumpUntil(Func<bool> done, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // The limit is checked before each frame, so a condition still false after the
                // limit fails with "timed out" instead of hanging; the default of 10 seconds
                // bounds every wait below unless a caller passes more.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
                UnityStandIn.Player.Frame();
                // The short sleep between frames lets background network work progress before the
                // condition is tested again.
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Returns the next queued message as a new array sized from PeekMessage's reported length,
        /// or null when nothing is queued, so callers can drain a connection with a loop that stops
        /// at null.
        /// </summary>
        static byte[] Read(IPeerConnection conn)
        {
            if (!conn.PeekMessage(out PeerMessageData next))
            {
                return null;
            }
            var buffer = new byte[next.length];
            // The out length is not used; the whole array, sized to the peeked length, is
            // returned.
            conn.ReadMessage(buffer, out int length);
            return buffer;
        }

        [Fact]
        public void StunPeersConnectAndExchangeMessagesBothWays()
        {
            // The reset comes first so that EnsureInstance sets up the message pump in a loop
            // cleared of earlier tests.
            UnityStandIn.Player.Reset();
            SlapNetMessagePump.EnsureInstance();
            // The STUN server on this machine's port 3478, where the "stun-server" setting points by default.
            Stun.StunServerStandIn.Start(new IPEndPoint(IPAddress.Loopback, 3478));
            var net = new DummyNetwork();
            IUser userA = null, userB = null;
            // userA and userB are passed to Create straight away, without pumping, so these
            // Connect jobs must already be resolved when Then is called.
            net.Connect(new DummyPlatform(), new ConnectParams()).Then(c => { userA = c.User; });
            net.Connect(new DummyPlatform(), new ConnectParams()).Then(c => { userB = c.User; });
            STUNLidgrenP2P peerA = null, peerB = null;
            STUNLidgrenP2P.Create(net, userA, true).Then(p => { peerA = p; });
            STUNLidgrenP2P.Create(net, userB, true).Then(p => { peerB = p; });
            try
            {
                // The peers exist only after the pump has run their STUN exchange.
                PumpUntil(() => peerA != null && peerB != null);
                // On loopback no address translation happens, so the peer's two recorded addresses
                // must be the same.
                Assert.Equal(peerA.PeerData.localAddr, peerA.PeerData.remoteAddr);
                IPeerConnection connA = null, connB = null;
                // Both sides request a connection to each other; the out flag names one side
                // master, and the assertion below requires the two calls to disagree, so exactly
                // one side leads.
                peerA.RequestConnection(peerB.PeerData, userB, 10, out bool masterA).Then(c => { connA = c; });
                peerB.RequestConnection(peerA.PeerData, userA, 10, out bool masterB).Then(c => { connB = c; });
                Assert.NotEqual(masterA, masterB);
                PumpUntil(() => connA != null && connB != null);
                // The connection reports as its peer the very IUser object given to
                // RequestConnection, not an equal copy.
                Assert.Same(userB, connA.Peer);

                // Sets keep each received string once, so a count of 20 means all 20 distinct
                // messages arrived, in whatever order.
                var gotA = new HashSet<string>();
                var gotB = new HashSet<string>();
                for (int i = 0; i < 20; i++)
                {
                    connA.Send(Encoding.UTF8.GetBytes("a" + i));
                    connB.Send(Encoding.UTF8.GetBytes("b" + i));
                }
                PumpUntil(() =>
                {
                    // Each pass drains both connections fully before the counts are checked;
                    // messages arriving later are picked up on later frames.
                    for (byte[] m; (m = Read(connA)) != null;) gotA.Add(Encoding.UTF8.GetString(m));
                    for (byte[] m; (m = Read(connB)) != null;) gotB.Add(Encoding.UTF8.GetString(m));
                    return gotA.Count == 20 && gotB.Count == 20;
                });
                // One string of the other side's prefix in each set shows each end received the
                // other's traffic rather than its own.
                Assert.Contains("b19", gotA);
                Assert.Contains("a0", gotB);
            }
            finally
            {
                // The null-conditional calls cover a failure before Create resolved, so the
                // finally block never throws over the real assertion failure.
                peerA?.Stop();
                peerB?.Stop();
            }
        }

        [Fact]
        public void RelayClientsExchangeDataInOrderAndSeeJoinAndLeave()
        {
            UnityStandIn.Player.Reset();
            var relay = RelayServerStandIn.Start(0);
            try
            {
                // The relay's port is read back from relay.Port rather than fixed.
                var server = new IPEndPoint(IPAddress.Loopback, relay.Port);
                RelayClient a = null, b = null;
                // The clients connect one after another; the second argument is the user id others
                // see, as the checks for 1 and 2 in the join and leave lists show.
                RelayClient.Connect(server, 1, "room").Then(c => { a = c; });
                PumpUntil(() => a != null);
                RelayClient.Connect(server, 2, "room").Then(c => { b = c; });
                PumpUntil(() => b != null);
                var joinedA = new List<long>();
                var joinedB = new List<long>();
                var leftA = new List<long>();
                var dataA = new List<byte>();
                var dataB = new List<byte>();
                a.OnJoin += m => joinedA.Add(m.userid);
                b.OnJoin += m => joinedB.Add(m.userid);
                a.OnLeave += m => leftA.Add(m.userid);
                // Only the first byte of each payload is kept, since every message sent here is
                // one byte long.
                a.OnData += m => dataA.Add(m.data[0]);
                b.OnData += m => dataB.Add(m.data[0]);
                // The non-short-circuit & makes both clients poll on every pass; with && a false
                // a.Poll() would leave b unpolled for that frame.
                PumpUntil(() => a.Poll() & b.Poll() && joinedA.Contains(2) && joinedB.Contains(1));

                var expected = new List<byte>();
                // A sends 0 to 29 and B sends 100 to 129, interleaved; expected holds only A's
                // values, so dataB is compared in full to prove order, while dataA is only checked
                // to start at 100.
                for (byte i = 0; i < 30; i++)
                {
                    a.Send(new[] { i });
                    b.Send(new[] { (byte)(100 + i) });
                    expected.Add(i);
                }
                PumpUntil(() => a.Poll() & b.Poll() && dataB.Count == 30 && dataA.Count == 30);
                Assert.Equal(expected, dataB);
                Assert.Equal(100, dataA[0]);

                b.Close();
                // a keeps polling until it sees user 2 leave; only then is it closed itself.
                PumpUntil(() => a.Poll() && leftA.Contains(2));
                a.Close();
            }
            finally
            {
                // Stopped in finally so a failed assertion does not leave the relay running for
                // later tests.
                relay.Stop();
            }
        }

        [Fact]
        public void SerializedMessageReadsBackWithTheSameValues()
        {
            // Both ends of a key exchange derive the same cryptor, so one's encrypted fields read back on the other.
            var keysA = new KeyExchange();
            var keysB = new KeyExchange();
            var iv = new byte[16];
            // transId is set outside the constructor, so the check below shows it is carried
            // through serialization as well.
            var sent = new InitUserMessage("u1", "Name", "token", new IPEndPoint(IPAddress.Loopback, 1234), "dummy") { transId = 7 };
            // The peer is never started; both ends of this test read straight from the serialized
            // message without any network.
            var peer = new NetPeer(new NetPeerConfiguration("test"));
            var msg = Serialization.SerializeMessage(peer, sent, new MessageMeta(MessageTranslationPath.Num, keysA.GetCryptor(keysB.GetPublicKey(), iv)));

            // The first byte is the message type and must be consumed before DeserializeMessage
            // reads the body.
            Assert.Equal((byte)ServerMessageType.InitUser, msg.ReadByte());
            var got = Serialization.DeserializeMessage<InitUserMessage>(msg, new MessageMeta(MessageTranslationPath.Num, keysB.GetCryptor(keysA.GetPublicKey(), iv)));
            Assert.Equal((short)7, got.transId);
            // Comparing tuples checks the four strings in one assertion and shows them all on
            // failure.
            Assert.Equal(("u1", "Name", "token", "dummy"), (got.userid, got.username, got.token, got.platform));
            // IPEndPoint equality compares address and port, so the rebuilt endpoint matches by
            // value.
            Assert.Equal(sent.ip, got.ip);

            // The legacy layout is plain and leaves out the fields of later versions.
            var legacy = Serialization.SerializeMessage(peer, sent, new MessageMeta(MessageTranslationPath.None));
            // The type byte is skipped unchecked here; only the layout after it differs between
            // the two paths.
            legacy.ReadByte();
            got = Serialization.DeserializeMessage<InitUserMessage>(legacy, new MessageMeta(MessageTranslationPath.None));
            Assert.Equal("token", got.token);
            // platform was "dummy" when sent, so null shows the field was dropped rather than read
            // back.
            Assert.Null(got.platform);
        }

        [Fact]
        public void ConnectGetsItsTransactionResponsesAndUnansweredRequestTimesOut()
        {
            UnityStandIn.Player.Reset();
            using (var server = new MasterServer())
            {
                var network = new SlapNetwork.Impl.Network();
                IClient client = null;
                network.Connect(new TestPlatform(server.Port), new ConnectParams()).Then(c => { client = c; });
                // server.Poll() always returns true, so it only serves to run the server's message
                // loop on each pass before the client is checked.
                PumpUntil(() => server.Poll() && client != null);
                // "7" is the user number the server put in its InitUserResponse.
                Assert.Equal("7", client.User.UserId);
                Assert.Equal(ConnectionStatus.Connected, client.ConnectionStatus);

                // The master server never answers this request: the client gives up after its 10 s timer.
                Exception error = null;
                var clock = Stopwatch.StartNew();
                ((SlapNetwork.Impl.Client)client).RequestPeerConnection(network.GetUserForId("8")).Catch(e => { error = e; });
                // The limit is raised to 15 s, since the default 10 s would run out just as the
                // client's timer fires.
                PumpUntil(() => server.Poll() && error != null, 15);
                Assert.IsType<TimeoutException>(error);
                // Between 9 and 15 s brackets the 10 s timer while allowing for frame timing and a
                // slow machine.
                Assert.InRange(clock.Elapsed.TotalSeconds, 9, 15);
                // Disconnect comes before the using block shuts the server down.
                client.Disconnect();
            }
        }

        [Fact]
        public void AvatarRequestedByTheServerArrivesInChunks()
        {
            UnityStandIn.Player.Reset();
            using (var server = new MasterServer())
            {
                var platform = new TestPlatform(server.Port);
                IClient client = null;
                new SlapNetwork.Impl.Network().Connect(platform, new ConnectParams()).Then(c => { client = c; });
                PumpUntil(() => server.Poll() && client != null);

                // The server pushes AvatarRequest unasked; the client's upload arrives on
                // FileTransfer.Channel, which Poll routes to the file receiver.
                server.Send(new AvatarRequest());
                // File is set only by the completion callback given to FileTransfer in the
                // MasterServer constructor.
                PumpUntil(() => server.Poll() && server.File != null);
                Assert.Equal("avatar:7", server.File.Header.tag);
                // The received bytes must equal the 5000 generated by TestPlatform.
                Assert.Equal(platform.Avatar.data, server.File.GetResult());
                client.Disconnect();
            }
        }

        // The platform of a test user whose master server is on this machine.
        class TestPlatform : IPlatformInterface, ILoginToken
        {
            readonly int port;

            public TestPlatform(int port)
            {
                this.port = port;
            }

            public string PlatformName => "dummy";
            public bool AllowThreading => false;
            /// <summary>
            /// The MasterServer asserts this exact value as InitUser's userid.
            /// </summary>
            public string Userid => "dummy:1";
            public string Token => "";
            public string Username => "Tester";
            public string Platform => PlatformName;
            public void Discard() { }
            /// <summary>
            /// Every Job here is already resolved, so the client gets the test server's loopback
            /// address and login data without waiting.
            /// </summary>
            public Job<ServerAddress> GetServerAddress() => Job<ServerAddress>.Resolved(new ServerAddress(new IPEndPoint(IPAddress.Loopback, port), null));
            public Job<ILoginToken> GetLoginToken() => Job<ILoginToken>.Resolved(this);
            public Job<string> GetUsername() => Job<string>.Resolved(Username);
            /// <summary>
            /// Each byte is i * 7 truncated to a byte, e.g. i = 40 gives 280, which wraps to 24;
            /// the varying pattern makes a missing or misordered chunk show up in the compare.
            /// </summary>
            public TextureData Avatar = new TextureData("image/png", Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
            public Job<TextureData> GetAvatar() => Job<TextureData>.Resolved(Avatar);
            public Job<string> GetPlatformId() => Job<string>.Resolved(Userid);
            public string GetCountryCode() => "World";
            public string FilterUserString(string str) => str;
        }

        // The master server's side of the handshake (key exchange, encrypted challenge) and of InitUser, and the
        // receiver of files; other requests get no answer.
        class MasterServer : IDisposable
        {
            readonly NetPeer peer;
            readonly Transactions transactions;
            readonly FileTransfer files;
            /// <summary>
            /// Set at approval to the latest client, and used by Send, so Send works only after a
            /// client has connected through Poll.
            /// </summary>
            NetConnection connection;
            string userid;
            /// <summary>
            /// Derived during the handshake and reused to answer VerifyUser on the same connection.
            /// </summary>
            ICryptor cryptor;

            public FileReceiver File { get; private set; }

            public MasterServer()
            {
                // Lidgren only connects peers with the same app identifier, so the client must use
                // "slapcity" too.
                var config = new NetPeerConfiguration("slapcity");
                config.AcceptIncomingConnections = true;
                // Approval messages must be enabled so the hail can be read and answered before
                // the connection is accepted.
                config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
                peer = new NetPeer(config);
                peer.Start();
                transactions = new Transactions(peer, (int)ClientMessageType.TransactionResponse);
                files = new FileTransfer(peer, file => { File = file; });
            }

            public void Send<T>(T message) where T : new()
            {
                connection.SendMessage(Serialization.SerializeMessage(peer, message, connection), NetDeliveryMethod.ReliableOrdered, 0);
            }

            public int Port => peer.Port;

            public bool Poll()
            {
                // Drains every queued message per call; status and other message types are read
                // and dropped.
                for (NetIncomingMessage msg; (msg = peer.ReadMessage()) != null;)
                {
                    var conn = msg.SenderConnection;
                    if (msg.MessageType == NetIncomingMessageType.ConnectionApproval)
                    {
                        var meta = new MessageMeta(MessageTranslationPath.Num);
                        // The hail is read in two steps from the same message: the base
                        // HailMessage, whose type must be a user hail, then HailExtended with the
                        // user id and public key.
                        Assert.Equal(ClientHailType.User, Serialization.DeserializeType<HailMessage>(msg, meta).Type);
                        var hail = Serialization.DeserializeType<HailExtended>(msg, meta);
                        userid = hail.userid;
                        var keys = new KeyExchange();
                        var iv = new byte[16];
                        // A seeded Random gives the same IV bytes on every run.
                        new Random(1).NextBytes(iv);
                        cryptor = keys.GetCryptor(hail.publicKey, iv);
                        // The challenge hashes the shared secret with "unverified" plus the user
                        // id and goes to the client encrypted in the ServerHail.
                        var challenge = MessageUtils.Hash(cryptor.GetSecret(), Encoding.UTF8.GetBytes("unverified" + userid));
                        var reply = peer.CreateMessage();
                        Serialization.SerializeType(reply, new ServerHail(4, keys.GetPublicKey(), iv, cryptor.Encrypt(challenge), new byte[0]), new MessageMeta(0));
                        // The Tag carries the path and cryptor that later serialization calls
                        // taking this connection use.
                        conn.Tag = new ConnectionData(MessageTranslationPath.Num, cryptor);
                        conn.Approve(reply);
                        connection = conn;
                    }
                    else if (msg.MessageType == NetIncomingMessageType.Data && msg.SequenceChannel == FileTransfer.Channel)
                    {
                        files.HandleFileTransfer(msg);
                    }
                    else if (msg.MessageType == NetIncomingMessageType.Data)
                    {
                        // Each data message starts with a ServerMessageType byte; types other than
                        // the two below are read and ignored, which is how other requests go
                        // unanswered.
                        var type = (ServerMessageType)msg.ReadByte();
                        if (type == ServerMessageType.VerifyUser)
                        {
                            var verify = Serialization.DeserializeMessage<VerifyUserMessage>(msg, conn);
                            var number = cryptor.DecryptString(verify.secret);
                            // The reply hashes the user id with the decrypted string, encrypts it
                            // with the shared cryptor, and answers verify.transId.
                            transactions.SendResponse(conn, verify.transId, new VerifyUserResponse(cryptor.Encrypt(MessageUtils.Hash(userid, number))));
                        }
                        else if (type == ServerMessageType.InitUser)
                        {
                            var init = Serialization.DeserializeMessage<InitUserMessage>(msg, conn);
                            Assert.Equal("dummy:1", init.userid);
                            // Answers InitUser with user number 7, which the client then reports
                            // as its UserId.
                            transactions.SendOrderedResponse(conn, init.transId, new InitUserResponse(7, init.userid));
                        }
                    }
                }
                // Always true so it can lead a && chain in PumpUntil conditions.
                return true;
            }

            public void Dispose()
            {
                peer.Shutdown("bye");
            }
        }
    }
}
