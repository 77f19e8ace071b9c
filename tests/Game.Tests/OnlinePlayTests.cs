/*
 * Tests online play through SlapNet's default back end, Photon: login, lobby listing and data,
 * lobby search with rules and block lists, rankings, two clients meeting in a room, transactions
 * answered over Photon events, connection queuing, and the rollback input buffer. Login resets the
 * frame loop and stores the client in lastClient; Dispose, which xUnit runs after each test,
 * disconnects it and waits for PhotonNetwork to drop, so every test logs in afresh. Rival opens a
 * second client as a raw RoomLink to the same room server, sending its commands by name, so tests
 * see exactly what the server sends. Await turns any Job into a blocking call by pumping frames
 * until it settles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using Melvorio;
using Photon.Pun;
using Quatevik.Async;
using SlapNetwork;
using SlapNetwork.Impl.Photon;
using Xunit;

namespace Game.Tests
{
    public class OnlinePlayTests : IDisposable
    {
        /// <summary>
        /// Static because the static Login stores into it; the Dispose of the same test's instance
        /// then clears it.
        /// </summary>
        static IClient lastClient;

        // Logs out the test's client, so that the next test, of this class or another, logs in anew.
        public void Dispose()
        {
            if (lastClient != null)
            {
                lastClient.Disconnect();
                lastClient = null;
                // Waiting for the drop keeps the next Login from finding PhotonNetwork still
                // connected.
                PumpUntil(() => !PhotonNetwork.IsConnected);
            }
        }

        /// <summary>
        /// Checks the time limit before each frame and sleeps 1 ms between frames; the default 15 s
        /// bounds every Await and Rival wait.
        /// </summary>
        internal static void PumpUntil(Func<bool> done, double seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
                UnityStandIn.Player.Frame();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Pumps frames until the job resolves or fails; a failure is rethrown on the test thread,
        /// so Assert.Throws sees the job's own exception type, as the lobby-closed and match tests
        /// rely on.
        /// </summary>
        static T Await<T>(Job<T> job)
        {
            T result = default(T);
            Exception error = null;
            bool done = false;
            job.Then(value => { result = value; done = true; }, err => { error = err; done = true; });
            PumpUntil(() => done);
            if (error != null)
            {
                throw error;
            }
            return result;
        }

        // Logs in through SlapNet's default back end; the room server is the one at the start's setting, this process's or
        // another's.
        static IClient Login()
        {
            UnityStandIn.Player.Reset();
            Host.Program.ServeRooms();
            // The client is stored before it is returned, so Dispose can log it out even when the
            // test fails later.
            return lastClient = Await(SlapNet.GetNetwork().Connect(SlapNet.GetPlatform(), new ConnectParams()));
        }

        static string Read(IPeerConnection conn)
        {
            if (!conn.PeekMessage(out PeerMessageData next))
            {
                return null;
            }
            var buffer = new byte[next.length];
            conn.ReadMessage(buffer, out int length);
            // Decodes only the length ReadMessage reports, not the whole buffer.
            return Encoding.UTF8.GetString(buffer, 0, length);
        }

        // The test's second player: another client of the room server, which joins the local player's room with its
        // name in its properties, or the named room, or opens a room of its own in the game's lobby with these listed
        // properties; what the server sends it is kept, its actor number first.
        internal class Rival
        {
            public readonly RoomLink link;
            /// <summary>
            /// Every message from the server, an object array whose element 0 is its kind, such as
            /// "joined" or "event".
            /// </summary>
            public readonly ConcurrentQueue<object[]> heard = new ConcurrentQueue<object[]>();
            /// <summary>
            /// A fresh id per Rival, so no run reuses a user id the server or SlapNet already
            /// knows.
            /// </summary>
            public readonly string id = "rival-" + Guid.NewGuid().ToString("N");
            /// <summary>
            /// The server's "joined" message: element 3 is the actor number, and element 10 lists
            /// the players already seated, as the tests read it.
            /// </summary>
            public readonly object[] joined;
            public readonly int actor;

            public Rival(string room = null, ExitGames.Client.Photon.Hashtable listed = null)
            {
                var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
                link = RoomLink.Connect(settings.Server, settings.Port, m => heard.Enqueue(m));
                // hello identifies the rival with the local client's app id and version, and with
                // id as its user id, which is how SlapNet later finds it by GetUserForId.
                link.Send("hello", settings.AppIdRealtime, settings.AppVersion, id);
                // The name goes into the player properties under SlapnetPhotonUser.NameKey, which
                // is where the local client reads "Rival" from.
                var name = new ExitGames.Client.Photon.Hashtable { [SlapnetPhotonUser.NameKey] = "Rival" };
                if (listed == null)
                {
                    // Without a room name this joins the local player's current room, which must
                    // exist at that point.
                    link.Send("join", room ?? PhotonNetwork.CurrentRoom.Name, name);
                }
                else
                {
                    // Otherwise it enters the lobby named by the platform, creates the room
                    // advertising the listed keys, then sets those keys' values with roomprops.
                    link.Send("lobby", SlapNet.GetPlatform().PlatformName);
                    link.Send("create", room, 12, true, new List<object>(listed.Keys).ConvertAll(key => (string)key).ToArray(), name);
                    link.Send("roomprops", listed);
                }
                // Blocks until the server confirms the join.
                joined = Heard("joined");
                actor = (int)joined[3];
                if (room == null)
                {
                    // Only for the local player's room does the constructor also wait until the
                    // local client sees the new actor, so tests can use the rival as a seated
                    // member at once.
                    PumpUntil(() => PhotonNetwork.CurrentRoom.Players.ContainsKey(actor));
                }
            }

            public object[] Heard(string what)
            {
                object[] message = null;
                // Messages of other kinds are dequeued and discarded while waiting, so asking for
                // the same kind twice returns the next one of that kind.
                PumpUntil(() => heard.TryDequeue(out message) && (string)message[0] == what);
                return message;
            }

            // What another client's OnlineLobby posts to the room: key "/u/<its id>/<key>", value a four-hex-digit
            // version and the data in base64.
            public void Post(string key, int version, string base64)
            {
                // For example version 2 gives "0002" followed by the base64, which the block test
                // later waits for with StartsWith("0002").
                link.Send("roomprops", new ExitGames.Client.Photon.Hashtable { ["/u/" + id + "/" + key] = version.ToString("x4") + base64 });
            }
        }

        static List<LobbyListResult> Search(IClient client, string version)
        {
            var search = client.CreateLobbySearchParams();
            // Only lobbies whose version equals the given string and whose prio exceeds 5 pass, so
            // the lobby below with prio 7 is found and one with 5 would not be.
            search.AddStringFilter("version", version, LobbySearchParams.StringComparison.Equal);
            search.AddIntFilter("prio", 5, LobbySearchParams.NumComparison.Greater);
            return Await(client.ListLobbies(search));
        }

        [Fact]
        public void DefaultBackEndIsPhotonAndLogsIn()
        {
            var client = Login();
            Assert.IsType<SlapNetwork.Impl.Photon.Network>(SlapNet.GetNetwork());
            Assert.Equal("dummy", SlapNet.GetPlatform().PlatformName);
            Assert.Equal(ConnectionStatus.Connected, client.ConnectionStatus);
            // The SlapNet user id is the Photon local player's UserId.
            Assert.Equal(PhotonNetwork.LocalPlayer.UserId, client.User.UserId);
            // GetUserForId returns the same user object rather than a new one.
            Assert.Same(client.User, SlapNet.GetNetwork().GetUserForId(client.User.UserId));
            Assert.Equal("dummy:1337", Await(client.User.GetFullUserId()));
            Assert.True(client.CurrentRegion(out RegionData region));
            Assert.Equal("local", region.token);
        }

        [Fact]
        public void StartedLobbyIsListedWithItsDataAndReadBack()
        {
            var client = Login();
            var lobby = Await(client.StartLobby(new LobbyStartParams(4, "")));
            // prio is written with LobbyDataPair.Int so the numeric filter in Search can compare
            // it.
            lobby.SetLobbyData(new List<LobbyDataPair> { new LobbyDataPair("version", "v-test"), new LobbyDataPair("title", "Room A"), LobbyDataPair.Int("prio", 7) });
            // Per-user data, which the check on the lobby's full data below must not find among
            // the lobby-wide pairs.
            lobby.SetUserData(new List<LobbyDataPair> { new LobbyDataPair("ready", "1") });

            List<LobbyListResult> found = null;
            // Listing can lag behind SetLobbyData, so the search is retried up to 20 times until
            // something is found.
            for (int i = 0; i < 20 && (found == null || found.Count == 0); i++)
            {
                found = Search(client, "v-test");
            }
            Assert.Single(found);
            Assert.Equal(lobby.LobbyId.Id, found[0].lobbyId.Id);
            // IsOwner is the only flag, since this client started the lobby.
            Assert.Equal(LobbyListResult.Flags.IsOwner, found[0].flags);
            Assert.Empty(Search(client, "v-other"));

            var data = Await(found[0].lobbyId.RequestFullData());
            Assert.Same(client.User, data.owner);
            Assert.Equal(new[] { client.User }, data.members);
            Assert.Equal(4, data.maxMembers);
            Assert.Contains(new LobbyDataPair("title", "Room A"), data.lobbyData);
            Assert.DoesNotContain(data.lobbyData, pair => pair.key.Contains("ready"));
            Assert.Equal("Room A", lobby.GetLobbyData("title"));
            Assert.Equal("1", lobby.GetUserData(client.User, "ready"));
        }

        [Fact]
        public void JoiningALobbyThatIsGoneFailsWithTheClosedLobbyMessage()
        {
            var client = Login();
            var gone = SlapNet.GetNetwork().GetLobbyForId("no-such-room");
            // Await rethrows the job's error, so Assert.Throws sees the UserException itself.
            var error = Assert.Throws<UserException>(() => Await(client.JoinLobby(gone, new LobbyJoinParams(""))));
            Assert.Equal("online_error_lobbyclosed", error.UserMessage);
            // A connection request to oneself must fail as well, with any exception type.
            Assert.ThrowsAny<Exception>(() => Await(client.RequestConnection(client.User)));
        }

        [Fact]
        public void SearcherStartsALobbyWhenNoneIsFoundAndTheOwnersRulesAndSettingsAreReadBack()
        {
            var client = Login();
            var searcher = new OnlineLobbySearcher(client, new OnlineConnections(client), new OnlineBlockList());
            searcher.SetExclusiveId("rules-test");
            // The first search must find nothing, so JoinBestOrStart starts a lobby from start and
            // this client owns it.
            Assert.Empty(Await(searcher.SearchLobbies(OnlineLobbySearcher.SearchModeAll)));
            var start = new OnlineLobbySearcher.StartParams(new OnlineLobbySearcher.StartParamsBuilder { title = "Owner", maxMembers = 4 });
            var lobby = Await(searcher.JoinBestOrStart(OnlineLobbySearcher.SearchModeAll, start));
            Assert.True(lobby.IsOwner);

            var rules = lobby.Rules;
            rules.players = 4;
            rules.spectators = false;
            lobby.SetRules(rules);
            lobby.SetLobbySettings(new OnlineLobby.BasicSettings { title = "Renamed", pass = "" });

            OnlineLobbySearcher.LobbyResult[] found = null;
            // Retries up to 20 searches until the renamed title is listed, since listings can lag
            // the settings change.
            for (int i = 0; i < 20 && (found == null || found.Length == 0 || found[0].Title != "Renamed"); i++)
            {
                found = Await(searcher.SearchLobbies(OnlineLobbySearcher.SearchModeAll));
            }
            Assert.Single(found);
            Assert.Equal(lobby.LobbyId.Id, found[0].Id);
            Assert.Equal("Renamed", found[0].Title);
            Assert.False(found[0].IsClosed);
            Assert.Equal(4, found[0].MaxMembers);
            Assert.Equal(1, found[0].CurrMembers);
            var readBack = new OnlineLobby.MatchRules();
            // The rules are listed as base64 under OnlineLobby.Keys.LobbyRules; reading them back
            // shows the owner's 4 players and no spectators made the round trip.
            readBack.Read(FastInStream.FromBase64(found[0].GetData(OnlineLobby.Keys.LobbyRules)));
            Assert.Equal(4, readBack.players);
            Assert.False(readBack.spectators);

            OnlineBlockListLoader.LocalBlockList.BlockUser(lobby.LocalUser);
            // Each change is followed by a reload from file, so the checks show the change was
            // saved, not just held in memory.
            OnlineBlockListLoader.ReloadBlockListFromFile();
            Assert.True(OnlineBlockListLoader.LocalBlockList.IsBlocked(lobby.LocalUser));
            OnlineBlockListLoader.LocalBlockList.UnblockUser(lobby.LocalUser);
            OnlineBlockListLoader.ReloadBlockListFromFile();
            Assert.False(OnlineBlockListLoader.LocalBlockList.IsBlocked(lobby.LocalUser));
        }

        // The game keeps blocked users apart where the lobby owner makes matches (OnlineLobby.MatchData.ShouldJoin); its
        // lobby search hands the block list to the lobby and filters nothing by it. A second client's player is seated
        // in the room and posts a match request and a block list naming the local user, later an empty one.
        [Fact]
        public void MatchOfAUserWhoBlockedUsIsRefusedUntilTheyUnblock()
        {
            var client = Login();
            var searcher = new OnlineLobbySearcher(client, new OnlineConnections(client), new OnlineBlockList());
            searcher.SetExclusiveId("block-test");
            var start = new OnlineLobbySearcher.StartParams(new OnlineLobbySearcher.StartParamsBuilder { title = "Owner", maxMembers = 4 });
            var lobby = Await(searcher.JoinBestOrStart(OnlineLobbySearcher.SearchModeAll, start));
            OnlineLobby.Match rivalMatch = null;
            // The rival's match request below is what opens a match and sets rivalMatch.
            lobby.OnMatchOpened += match => rivalMatch = match;
            PumpUntil(() => lobby.LocalUser.UserHash != null);

            var rival = new Rival();
            var rivalBlocks = new OnlineBlockList();
            // The rival's block list names the local user, so the local user's request to join the
            // rival's match must be refused.
            rivalBlocks.BlockUser(lobby.LocalUser);
            var request = new FastOutStream(32);
            new OnlineLobby.Match.RequestData { requestMode = OnlineLobby.Match.RequestMode.Requesting }.Write(request);
            // Both posts are version 1; version 2 of the block list later replaces the first.
            rival.Post(OnlineLobby.Keys.UserBlockList, 1, rivalBlocks.Serialize());
            rival.Post(OnlineLobby.Keys.UserMatchRequest, 1, request.ToBase64String());
            PumpUntil(() => rivalMatch != null);

            // SpecificMatch targets the rival's match by id instead of letting the lobby choose
            // one.
            var join = new OnlineLobby.MatchRequestBuilder().SpecificMatch(rivalMatch.MatchId);
            var refused = Assert.Throws<OnlineLobby.MatchException>(() => Await(lobby.RequestMatch(join).Job));
            Assert.Equal(OnlineLobby.JoinErrorMode.Blocked, refused.Error);
            // The refused join leaves the rival alone in the match.
            Assert.Equal(1, rivalMatch.NumUsers);

            rival.Post(OnlineLobby.Keys.UserBlockList, 2, new OnlineBlockList().Serialize());
            var rivalUser = SlapNet.GetNetwork().GetUserForId(rival.id);
            // Waits until the local lobby holds the new list, version "0002" in its first four hex
            // digits, since a retry before that would still meet the old list.
            PumpUntil(() => lobby.BaseLobby.GetUserData(rivalUser, OnlineLobby.Keys.UserBlockList).StartsWith("0002"));
            // The same Match object is returned, and the local user becomes its second member.
            Assert.Same(rivalMatch, Await(lobby.RequestMatch(join).Job));
            Assert.Equal(2, rivalMatch.NumUsers);
            rival.link.Close();
        }

        [Fact]
        public void LocalRankingRecordsAWinAndKeepsItAcrossAReload()
        {
            var client = Login();
            Host.GameData.Register();
            var before = Await(OnlineRankingSystem.RequestRankings(client.User));
            long score = before.OwnScore;
            int matches = before.MatchCount;
            // The check below expects 100 more points and one more match, so in this setup
            // winAddScore is 100 and one increment counts as a played match.
            before.IncrementOwnScore(before.SystemData.winAddScore);
            for (int i = 0; i < 3; i++)
            {
                // A few frames run before the rankings are requested anew, so the second result
                // comes from a new request.
                UnityStandIn.Player.Frame();
            }
            var after = Await(OnlineRankingSystem.RequestRankings(client.User));
            Assert.Equal(score + 100, after.OwnScore);
            Assert.Equal(matches + 1, after.MatchCount);
        }

        // Two clients of the shared room server meet in a room: each sees the other's name, set in its player
        // properties, and the game's Photon peer link to the other carries events both ways, in the order sent.
        [Fact]
        public void TwoClientsMeetInARoomAndExchangeEventsAndProperties()
        {
            var client = Login();
            var lobby = Await(client.StartLobby(new LobbyStartParams(2, "")));
            var rival = new Rival();
            // Element 10 of the joined message lists the seated players; its first entry is the
            // local player, with the user id at 1 and the properties at 2.
            var seated = (object[])((object[])rival.joined[10])[0];
            Assert.Equal(client.User.UserId, seated[1]);
            Assert.Equal(Await(client.User.GetUsername()), ((ExitGames.Client.Photon.Hashtable)seated[2])[SlapnetPhotonUser.NameKey]);
            var rivalUser = SlapNet.GetNetwork().GetUserForId(rival.id);
            var members = new List<IUser>();
            lobby.GetMembers(members);
            Assert.Contains(rivalUser, members);
            // The rival's name comes from the player properties it sent on joining.
            Assert.Equal("Rival", Await(rivalUser.GetUsername()));

            // Opens the game's Photon peer link to the rival directly on the Photon network.
            IPeerConnection conn = ((SlapNetwork.Impl.Photon.Network)SlapNet.GetNetwork()).GetOrStartPeerConn((SlapnetPhotonUser)rivalUser);
            conn.Send(Encoding.UTF8.GetBytes("first"));
            conn.Send(Encoding.UTF8.GetBytes("second"));
            foreach (string sent in new[] { "first", "second" })
            {
                // Each event arrives as kind, event code, sender actor and payload; the loop
                // requires them in send order.
                var ev = rival.Heard("event");
                Assert.Equal(((byte)SlapnetPhotonPeerConn.EventId, PhotonNetwork.LocalPlayer.ActorNumber, sent), (ev[1], ev[2], Encoding.UTF8.GetString((byte[])ev[3])));
            }
            // The reply uses the same event code and is addressed to the local actor only.
            rival.link.Send("event", (byte)SlapnetPhotonPeerConn.EventId, Encoding.UTF8.GetBytes("reply"), new[] { PhotonNetwork.LocalPlayer.ActorNumber });
            PumpUntil(() => conn.PeekMessage(out PeerMessageData _));
            Assert.Equal("reply", Read(conn));
            // Null after it shows the reply was delivered once.
            Assert.Null(Read(conn));

            rival.link.Close();
            // Closing the raw link must turn the peer connection Disconnected and remove the rival
            // from the lobby's members.
            PumpUntil(() => conn.Status == ConnectionStatus.Disconnected);
            members.Clear();
            lobby.GetMembers(members);
            Assert.Equal(new[] { client.User }, members);
        }

        // A user standing for another player, seated on this process's player: its requests go out as Photon
        // events and are answered by this client's network from its stats and platform.
        [Fact]
        public void AnotherPlayersDataComesThroughPhotonTransactions()
        {
            var client = Login();
            Await(client.StartLobby(new LobbyStartParams(2, "")));
            var other = SlapnetUserLookup.Get("other-player", (SlapNetwork.Impl.Photon.Network)SlapNet.GetNetwork());
            other.SetPlayer(PhotonNetwork.LocalPlayer);
            // The other user's request reads the data set here through this client, since both sit
            // on the same player.
            Await(client.SetUserData(new UserData().AddInt("wins", 3).AddFloat("rate", 0.5f)));
            var request = new UserDataRequest();
            request.AddInt("wins");
            request.AddFloat("rate");

            var data = Await(other.GetUserData(request));
            Assert.Equal(3, data.GetInt("wins"));
            Assert.Equal(0.5f, data.GetFloat("rate"));
            Assert.Equal("dummy:1337", Await(other.GetFullUserId()));
            other.SetPlayer(null);
            // Once unseated, the user's requests fail.
            Assert.ThrowsAny<Exception>(() => Await(other.GetUsername()));
        }

        // An IClient whose peer link resolves when the test says so; the link records what is sent.
        class FakeNet : DispatchProxy
        {
            public Func<string, object> Answer;

            protected override object Invoke(MethodInfo method, object[] args)
            {
                // Every call on the proxy, property getters included as names like "get_Status",
                // goes to Answer by method name; Send becomes "Send:" plus its payload as text so
                // the test can record it.
                return Answer(method.Name == "Send" ? "Send:" + Encoding.UTF8.GetString((byte[])args[0]) : method.Name);
            }

            public static T Make<T>(Func<string, object> answer)
            {
                // DispatchProxy.Create returns an instance of a generated class derived from
                // FakeNet, so the cast succeeds and Answer can be set.
                object proxy = Create<T, FakeNet>();
                ((FakeNet)proxy).Answer = answer;
                return (T)proxy;
            }
        }

        [Fact]
        public void OnlineConnectionSendsWhatWasQueuedBeforeItConnected()
        {
            UnityStandIn.Player.Reset();
            var sent = new List<string>();
            var link = FakeNet.Make<IPeerConnection>(call =>
            {
                if (call.StartsWith("Send:"))
                {
                    sent.Add(call.Substring(5));
                }
                return call == "get_Status" ? (object)ConnectionStatus.Connected : null;
            });
            var pending = new JobTag<IPeerConnection>();
            // RequestConnection returns the pending job, left unresolved until the test resolves
            // it.
            var client = FakeNet.Make<IClient>(call => call == "RequestConnection" ? pending.Job : null);
            var peer = SlapNet.GetNetwork().GetUserForId("peer");

            var conn = new OnlineConnections(client).GetConnection(peer);
            // "early" is sent while the connection job is still pending, so OnlineConnections must
            // hold it; resolving the job sends it, then "late" goes straight out, giving the order
            // checked below.
            conn.Send(Encoding.UTF8.GetBytes("early"), true);
            pending.Resolve(link);
            conn.Send(Encoding.UTF8.GetBytes("late"), true);

            Assert.Equal(new[] { "early", "late" }, sent);
            Assert.False(conn.GetMessage(out byte[] _));
            Assert.Equal(OnlineConnections.Status.Connected, conn.ConnectionStatus);
        }

        [Fact]
        public void InputBufferHandsOutRemoteInputsByFrameAndReportsAMissingFrame()
        {
            var held = new GameInputState { attack = GameInputState.btnState.HOLD, Horizontal = 1 };
            var buffer = new OnlineInputBuffer(2);
            for (int frame = 0; frame < 3; frame++)
            {
                // Player 0 gets frames 0 to 2; player 1 below gets frames 0 and 2, leaving frame 1
                // as the gap.
                buffer.ValidInputFrame(0, frame, held.GetP2P());
            }
            buffer.ValidInputFrame(1, 0, GameInputState.empty.GetP2P());
            buffer.ValidInputFrame(1, 2, held.GetP2P());

            var ctrl = new OnlineController();
            // Player 0's frame 1, held attack and Horizontal 1, is loaded in P2P form into the
            // controller and polled back into a GameInputState.
            ctrl.pollsis.FromP2P(buffer.GetInputState(0, 1));
            var polled = new GameInputState();
            ctrl.PollIntoState(ref polled);
            Assert.Equal(GameInputState.btnState.HOLD, polled.attack);
            Assert.Equal(1, polled.Horizontal);

            Assert.True(buffer.AllValid(0));
            Assert.False(buffer.AllValid(1));
            // Player 1's last valid frame is 0, not 2: the count stops at the gap at frame 1.
            Assert.Equal(0, buffer.LastValidFrame(1));
            Assert.Equal(2, buffer.LastValidFrame(0));
            // Bit n stands for frame n of player 1: frames 0 and 2 present give 0b101.
            Assert.Equal(0b101u, buffer.GetBufferStatus(0, 3).playerHasFrames1);

            // Frame 1 is predicted as held, then confirmed as empty, a mismatch that RollbackPoint
            // reports; with the gap filled, player 1's last valid frame moves to 2.
            buffer.PredictInputFrame(1, 1, held.GetP2P());
            buffer.ValidInputFrame(1, 1, GameInputState.empty.GetP2P());
            Assert.True(buffer.RollbackPoint(1));
            Assert.Equal(2, buffer.LastValidFrame(1));
        }
    }
}
