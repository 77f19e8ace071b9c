using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Net;
using System.Linq;
using Quatevik.Async;
using Lidgren.Network;
using SlapNetwork.Messages.Server;
using SlapNetwork.Messages.Client;
using SlapNetwork.Messages;

#if UNITY_EDITOR

using UnityEngine;
using Debug = UnityEngine.Debug;
#else

using UnityEngine;
using Debug = UnityEngine.Debug;
#endif

namespace SlapNetwork.Impl
{
	public class Client : IClient {
	    public const int ClientVersion = 4;

        public Client(SoftNetClient client, Network network, IPlatformInterface platformItc, Transactions transactions, KeyExchange keys, ICryptor serverCryptor)
        {
            this.client = client;
            this.network = network;
            this.platformItc = platformItc;
            this.transactions = transactions;
            this.fileTransfer = new FileTransfer(client, ReceivedFile);

            this.keys = keys;
            this.serverCryptor = serverCryptor;

            Running = true;

            Debug.Log("client running");
        }

        private Network network;
        private IPlatformInterface platformItc;
        private SoftNetClient client;
        private Transactions transactions;

        public void SendTestMessage(string msg) {
            SendReliable(Serialization.SerializeMessage(client, new SlapNetwork.Messages.Server.TestMessage(msg), GetMessageMeta()));
        }

        public Job<NetworkResult> SetUserData(UserData data) {
            return SendGenericTransaction(new SetUserDataMessage(data));
        }

        static readonly Func<GetUserDataResponse, object, UserData> ReadGetUserDataResponse = (response, data) => response.data;

        public Job<UserData> GetUserData(UserDataRequest request) {
            return GetUserData(request, RealUser.RealUserId);
        }

        public Job<UserData> GetUserData(UserDataRequest request, long userid) {
            return SendTransaction(new GetUserDataMessage(userid, request), ReadGetUserDataResponse);
        }

        private class GetFullLobbyDataRespData
        {
            public Client client;

            public GetFullLobbyDataRespData(Client client)
            {
                this.client = client;
            }
        }

        static readonly Func<GetFullLobbyDataResponse, object, LobbyExtData> ReadGetFullLobbyDataResponse = (response, data) => {
            var d = (GetFullLobbyDataRespData)data;
            var res = new LobbyExtData();
            res.owner = UserLookup.GetUser(response.data.owner, d.client.Network);
            res.maxMembers = response.data.maxMembers;
            res.lobbyData = response.data.data;
            res.members = new List<IUser>(response.data.members.Count);
            foreach (long id in response.data.members)
            {
                res.members.Add(UserLookup.GetUser(id, d.client.Network));
            }
            return res;
        };

        public Job<LobbyExtData> GetFullLobbyData(int lobbyId) {
            GetFullLobbyDataRespData d = new GetFullLobbyDataRespData(this);
            return SendTransaction(new GetFullLobbyDataMessage(lobbyId), ReadGetFullLobbyDataResponse, d);
        }

        private class ListLobbyData
        {
            public Client client;

            public ListLobbyData(Client client)
            {
                this.client = client;
            }
        }

        static readonly Func<ListLobbiesReponse, object, List<LobbyListResult>> ReadLobbyListReponse = (response, data) => {
            var d = (ListLobbyData)data;
            var results = new List<LobbyListResult>(response.data.Count);
            foreach (LobbyData ldata in response.data) {
                results.Add(new LobbyListResult(
                    LobbyId.Get(ldata.id, d.client.Network),
                    (LobbyListResult.Flags)ldata.flags
                ));
            }
            return results;
        };

        public Job<List<LobbyListResult>> ListLobbies(ILobbySearchParams args) {
            ListLobbyData d = new ListLobbyData(this);
            return transactions.Send(new ListLobbiesMessage((SlapLobbySearchParams)args), client.ServerConnection, ReadLobbyListReponse, d);
        }

        public ILobbySearchParams CreateLobbySearchParams() {
            return new SlapLobbySearchParams();
        }

        private class StartLobbyData
        {
            public Client client;
            public LobbyStartParams args;

            public StartLobbyData(Client cli, LobbyStartParams args)
            {
                this.client = cli;
                this.args = args;
            }
        }

        static readonly Func<StartLobbyResponse, object, ILobby> ReadStartLobbyResponse = (response, data) => {
            StartLobbyData d = (StartLobbyData)data;
            return new Lobby(response.lobbyId, d.client, d.client.User, d.args);
        };

        public Job<ILobby> StartLobby(LobbyStartParams args) {
            StartLobbyData d = new StartLobbyData(this, args);
            byte outFlags = 0, inFlags = 0;
            for (int i = 0; i < 8; i++)
            {
                int x = 1 << i;
                if ((args.flags & (LobbyFlags)x) != 0)
                {
                    outFlags |= (byte)x;
                    inFlags |= (byte)x;
                }
            }
            return SendTransaction<ILobby, StartLobbyResponse, StartLobbyMessage>(new StartLobbyMessage(args.maxMembers, args.password, outFlags, inFlags), ReadStartLobbyResponse, d);
        }

        private class JoinLobbyData
        {
            public int lobbyId;
            public Client client;
            public LobbyJoinParams args;

            public JoinLobbyData(int lobbyId, Client client, LobbyJoinParams args)
            {
                this.lobbyId = lobbyId;
                this.client = client;
                this.args = args;
            }
        }

        static readonly Func<JoinLobbyResponse, object, ILobby> ReadJoinLobbyResponse = (response, data) => {
            JoinLobbyData d = (JoinLobbyData)data;
            return new Lobby(response.lobbyId, d.client, UserLookup.GetUser(response.ownerId, d.client.Network), new LobbyStartParams(0, "", LobbyFlags.None));
        };

        public Job<ILobby> JoinLobby(ILobbyId id, LobbyJoinParams args) {
            int lobbyId = ((LobbyId)id).LocalId;
            JoinLobbyData d = new JoinLobbyData(lobbyId, this, args);
            return SendTransaction<ILobby, JoinLobbyResponse, JoinLobbyMessage>(new JoinLobbyMessage(lobbyId, args.password), ReadJoinLobbyResponse, d);
        }

        private class PeerConnectionData
        {
            public Client client;
            public PendingConnection conn;

            public PeerConnectionData(Client client, PendingConnection conn)
            {
                this.client = client;
                this.conn = conn;
            }
        }

        public Job<IPeerConnection> RequestConnection(IUser user) {
            if (user == User) {
                return Job<IPeerConnection>.Rejected(new Exception($"Can't connect to own user"));
            }
            return RequestPeerConnection(user)
                .Then(conn => Job<IPeerConnection>.Resolved(conn), err => RequestRelayConnection(user));
        }

        public Job<IPeerConnection> RequestPeerConnection(IUser user)
        {
            if (user == User)
            {
                return Job<IPeerConnection>.Rejected(new Exception($"Can't connect to own user"));
            }
            PendingConnection conn = null;

            lock (pendingConns) {
                for (int i = 0; i < pendingConns.Count; i++) {
                    var current = pendingConns[i];
                    if (current.target == user) {
                        if (current.connection != null) {
                            return Job<IPeerConnection>.Resolved(current.connection);
                        }
                        return current.job.Job;
                    }
                }
                conn = new PendingConnection(user, null, StartTimer(10, () => { lock (pendingConns) { pendingConns.Remove(conn); } conn.Timeout(); }));
                pendingConns.Add(conn);
            }

            long targetid;
            long.TryParse(user.UserId, out targetid);
            SendTransaction<object, RequestPeerConnectionResponse, RequestPeerConnectionMessage>
                    (new RequestPeerConnectionMessage(targetid, "connect"), ReadPeerConnectresult,
                        new PeerConnectionData(this, conn)).Catch(e => conn.job.Reject(e));

            return conn.job.Job;
        }

        static readonly Func<RequestPeerConnectionResponse, object, object> ReadPeerConnectresult = (response, data) => {
            var d = (PeerConnectionData)data;
            Debug.Log($"got connection response: {response.ResultCode}");
            if (response.ResultCode == PeerConnectResult.AlreadySent) {
                Debug.Log($"connecting to {response.remote}...");
                d.client.InitiatePeerConnection(response.remote, false);
            }
            return null;
        };

        private List<PendingRelay> pendingRelays = new List<PendingRelay>();

        private List<PendingRelay> activeRelays = new List<PendingRelay>();

        private void FailRelayConn(PendingRelay relay, Exception err) {
            lock (pendingRelays) {
                pendingRelays.Remove(relay);
            }
            relay.job.Reject(err);
        }

        private void FinalizeRelayConn(PendingRelay relay, RelayServer.Client.RelayClient cli) {
            lock (pendingRelays) {
                relay.conn = new RelayPeerConnection(relay.target, cli);
                pendingRelays.Remove(relay);
            }
            lock (activeRelays) {
                activeRelays.Add(relay);
            }
            relay.job.Resolve(relay.conn);
        }

        private class PendingRelay {
            public IUser target;
            public RelayPeerConnection conn;
            public JobTag<IPeerConnection> job = new JobTag<IPeerConnection>();

            public PendingRelay(IUser target) {
                this.target = target;
            }
        }

        private class RelayData {
            public Client client;
            public PendingRelay relay;

            public RelayData(Client client, PendingRelay relay)
            {
                this.client = client;
                this.relay = relay;
            }
        }

        static readonly Func<RequestRelayResponse, object, object> ReadRelayResponse = (response, data) => {
            var args = (RelayData)data;
            long targetid;
            long.TryParse(args.relay.target.UserId, out targetid);
            RelayServer.Client.RelayClient.Connect(response.target, targetid, response.token)
                .Then(cli => {
                    args.client.FinalizeRelayConn(args.relay, cli);
                }, err => {
                    args.client.FailRelayConn(args.relay, err);
                });
            return null;
        };

        public Job<IPeerConnection> RequestRelayConnection(IUser user) {
            if (user == User) {
                return Job<IPeerConnection>.Rejected(new Exception($"Can't connect to own user"));
            }
            PendingRelay pending;
            lock (pendingRelays) {
                for (int i = 0; i < pendingRelays.Count; i++) {
                    var current = pendingRelays[i];
                    if (current.target == user) {
                        return current.job.Job;
                    }
                }
                pending = new PendingRelay(user);
                pendingRelays.Add(pending);
            }
            lock (activeRelays) {
                for (int i = 0; i < activeRelays.Count; i++) {
                    var current = activeRelays[i];
                    if (current.target == user) {
                        lock (pendingRelays) {
                            pendingRelays.Remove(pending);
                        }
                        return Job<IPeerConnection>.Resolved(current.conn);
                    }
                }
            }
            long targetid;
            long.TryParse(user.UserId, out targetid);
            SendTransaction<object, RequestRelayResponse, RequestRelayMessage>
                    (new RequestRelayMessage(targetid), ReadRelayResponse,
                        new RelayData(this, pending)).Catch(err => FailRelayConn(pending, err));

            return pending.job.Job;
        }

        public void Disconnect() {
            if (client.ConnectionStatus == NetConnectionStatus.Connected) {
                client.Disconnect("bye");
            }
            if (serverCryptor != null) {
                serverCryptor.Dispose();
            }
            network.StopClient(this);
            Running = false;
        }

        public bool Running { get; private set; }

        public Job<NetworkResult> Delete() {
            return platformItc.GetLoginToken().Then(token =>
                SendGenericTransaction(new DeleteUserMessage(token.Token)).Then(res => {
                    token.Discard();
                    return res;
                },
                err => {
                    token.Discard();
                    throw err;
                }));
        }

        public IUser User { get; private set; }
        public User RealUser { get; private set; }
        public Network Network { get { return network; } }

        public IPlatformInterface Platform { get { return platformItc; } }

        private static void SetupDataHandlers() {
            AddDataHandler<SlapNetwork.Messages.Client.TestMessage>((client, type, data, msg) => {
                Debug.Log(data.msg);
            });
            AddDataHandler<PeerConnectRequest>((client, type, data, msg) => {
                client.HandlePeerConnectRequest(data.userid, data.remote);
            });
            AddDataHandler<AvatarRequest>((client, type, data, msg) => {
                client.HandleAvatarRequest();
            });
        }

        private void HandlePeerConnectRequest(long userid, IPEndPoint remote) {
            lock (pendingConns)
            {
                if (client.GetConnection(remote) != null) {
                    Debug.Log($"We already have a connection to {remote}");
                    return;
                }
                for (int i = pendingConns.Count - 1; i >= 0; i--) {
                    if (pendingConns[i].targetId == userid) {
                        Debug.Log($"We have a pending connection to {remote}, do not try to connect again");
                        return;
                    }
                }
                Debug.Log($"Initiating peer connection at request");
                InitiatePeerConnection(remote, false);
            }
        }

        private void HandleAvatarRequest() {
            platformItc.GetAvatar().Then<TextureData>(tex => {
                var tag = "avatar:" + User.UserId;
                fileTransfer.InitiateFileTransfer(client.ServerConnection, tex.mimeType, tag, tex.data);
                return tex;
            });
        }

        private class InitUserData {
            public string userid;
            public IPEndPoint ip;
            public Client client;

            public InitUserData(string userid, IPEndPoint ip, Client client)
            {
                this.userid = userid;
                this.ip = ip;
                this.client = client;
            }
        }

        static readonly Func<InitUserResponse, object, IUser> ReadInitUserResponse = (response, o) => {
            var d = (InitUserData)o;
            var user = UserLookup.GetUser(response.userid, d.client.network);
            d.client.User = user;
            d.client.RealUser = user;
            return user;
        };

        public Job<IUser> InitUser(string userid, string username, string token, string platform) {
            var serverIP = NetUtility.GetMyAddress(out IPAddress address);
            var d = new InitUserData(userid, new IPEndPoint(serverIP, client.Port), this);
            var msg = new InitUserMessage(userid, username, token, d.ip, platform);
            return transactions.SendOrdered<IUser, InitUserMessage, InitUserResponse>(msg, client.ServerConnection, ReadInitUserResponse, d);
        }

        List<Lobby> knownLobbies = new List<Lobby>();
        HashSet<int> oldLobbies = new HashSet<int>();

        public void AddLobby(Lobby lobby) {
            lock (knownLobbies) {
                knownLobbies.Add(lobby);
            }
        }

        public void RemoveLobby(Lobby lobby) {
            lock (knownLobbies) {
                knownLobbies.Remove(lobby);
                oldLobbies.Add(lobby.Id);
            }
        }

        private Lobby GetLobby(int id, out bool wasKnown) {
            lock (knownLobbies) {
                foreach (Lobby lobby in knownLobbies) {
                    if (lobby.Id == id) {
                        wasKnown = true;
                        return lobby;
                    }
                }
                wasKnown = oldLobbies.Contains(id);
                return null;
            }
        }

        public void InitiateFileTransfer(string mimeType, string tag, byte[] data) {
            fileTransfer.InitiateFileTransfer(client.ServerConnection, mimeType, tag, data);
        }

        private void ReceivedFile(FileReceiver recv) {
            try {
                var parts = recv.Header.tag.Split(':');
                if (parts[0] == "avatar") {
                    long userid;
                    if (long.TryParse(parts[1], out userid)) {
                        network.GotAvatarData(userid, recv.Header.mimeType, recv.GetResult());
                    } else {
                        Debug.LogError($"Received avatar data but userid could not be parsed: {parts[1]}");
                    }
                } else {
                    recv.GetResult();
                }
            } catch (Exception e) {
                Debug.LogError($"Error receiving data: {e.Message}");
            }
        }

        private class Timer {
            private Action onDone;
            private float timer;

            private Client owner;

            private System.Diagnostics.Stopwatch stopwatch;

            public Timer(float timer, Action onDone, Client owner) {
                this.timer = timer * 1000;
                this.onDone = onDone;
                this.owner = owner;
                stopwatch = System.Diagnostics.Stopwatch.StartNew();
            }

            public void Cancel() {
                var own = owner;
                owner = null;
                if (own != null) {
                    own.StopTimer(this);
                }
            }

            public bool Update() {
                if (stopwatch.ElapsedMilliseconds > timer) {
                    var o = onDone;
                    onDone = null;
                    o?.Invoke();
                    return true;
                }
                return false;
            }
        }

        private Timer StartTimer(float time, Action onDone) {
            var res = new Timer(time, onDone, this);
            activeTimers.Add(res);
            return res;
        }

        private void StopTimer(Timer timer) {
            var index = activeTimers.IndexOf(timer);
            if (index != -1) {
                activeTimers[index] = null;
            }
        }

        private bool UpdateTimers() {
            int oldcount = activeTimers.Count;
            int newCount = 0;
            for (int i = 0; i < oldcount; i++) {
                Timer t = activeTimers[i];
                if (t != null && !t.Update()) {
                    activeTimers[newCount++] = t;
                }
            }
            if (newCount != oldcount) {
                activeTimers.RemoveRange(newCount, oldcount - newCount);
            }
            return activeTimers.Count > 0;
        }
        private List<Timer> activeTimers = new List<Timer>();

        private void HandleDataMessage(NetIncomingMessage inMsg, ClientMessageType type) {
            Action<Client, ClientMessageType, NetIncomingMessage> handler;
            if (DataHandlers.TryGetValue((int)type, out handler)) {
                handler(this, type, inMsg);
            } else if (type == ClientMessageType.TransactionResponse) {
                transactions.FinishTransaction(inMsg);
            }
        }

        private void HandlePeerConnect(PeerHailMessage msg, NetConnection conn) {
            Debug.Log($"{User.UserId} got connection from {msg.userid}; is from Target: {msg.IsTarget}; version: {msg.version} ({ClientVersion})");
            lock (pendingConns) {
                for (int i = 0; i < pendingConns.Count; i++) {
                    var current = pendingConns[i];
                    if (current.targetId == msg.userid) {
                        if (current.connection == null) {
                            current.connection = new PeerConnection(client, conn, current.target);
                            pendingConnLookup[conn] = current;
                            current.Resolve(current.connection);
                        } else {
                            Debug.Log($"we already have a connection to user {msg.userid}");
                        }
                        return;
                    }
                }

                var user = UserLookup.GetUser(msg.userid, network);
                var conn2 = new PendingConnection(user, new PeerConnection(client, conn, user), null);
                conn2.Resolve(conn2.connection);
                pendingConns.Add(conn2);
                pendingConnLookup[conn] = conn2;

                Debug.Log($"Added PeerConnection for future reference");
            }
        }

        private void HandlePeerDisconnect(NetIncomingMessage msg) {
            var remote = msg.SenderEndPoint;

            lock (pendingConns) {
                for (int i = pendingConns.Count - 1; i >= 0; i--) {
                    var conn = pendingConns[i];
                    if (conn.connection != null && conn.connection.Remote.RemoteEndPoint == remote) {
                        Debug.Log($"Peer disconnected from client");
                        pendingConns.RemoveAt(i);
                        conn.connection.HandleDisconnect();
                    }
                }
                for (int i = pendingConns.Count - 1; i >= 0; i--) {
                    var conn = pendingConns[i];
                    if (conn.connection == null && conn.testingIP == remote) {
                        Debug.LogWarning($"rejecting failed connection attempt; {pendingConns.Count}");
                        conn.prospectiveIPs.Remove(conn.testingIP);
                        conn.failedIPs.Add(conn.testingIP);
                        if (conn.prospectiveIPs.Count > 0) {
                            Debug.Log($"Attempting next ip: {conn.prospectiveIPs[0]}");
                            conn.testingIP = conn.prospectiveIPs[0];
                            InitiatePeerConnection(conn.testingIP, false);
                        } else {
                            pendingConns.RemoveAt(i);
                            conn.Reject(new Exception("Peer failed to connect"));
                        }

                        return;
                    }
                }

                Debug.LogWarning($"Unknown disconnect");
            }
        }

        private void ReservePendingConnIP(long userid, IPEndPoint ip) {
            lock (pendingConns)
            {
                PendingConnection newConn = null;
                bool found = false;
                for (int i = 0; i < pendingConns.Count; i++) {
                    var conn = pendingConns[i];
                    if (conn.targetId == userid) {
                        if (conn.failedIPs.Contains(ip)) {
                            Debug.LogWarning($"Attempt to reserve failed ip for {userid} -> {ip}");
                        } else if (!conn.prospectiveIPs.Contains(ip)) {
                            Debug.Log($"updating client prospective ip {userid} -> {ip}");
                            conn.prospectiveIPs.Add(ip);
                        } else {
                            Debug.Log($"client ip already reserved {userid} -> {ip}");
                        }
                        found = true;
                    }
                }
                if (found) {
                    return;
                }
                Debug.Log($"reserving client ip {userid}");
                newConn = new PendingConnection(UserLookup.GetUser(userid, network), null, StartTimer(10, () => { lock (pendingConns) { pendingConns.Remove(newConn); } newConn.Timeout(); }));
                newConn.prospectiveIPs.Add(ip);
                pendingConns.Add(newConn);
            }
        }

        private class PendingConnection {
            public IUser target;
            public long targetId;

            public PeerConnection connection;
            public JobTag<IPeerConnection> job;

            public IPEndPoint targetIP;
            public IPEndPoint testingIP;
            public Timer cancelTimer;

            public List<IPEndPoint> prospectiveIPs = new List<IPEndPoint>();
            public List<IPEndPoint> failedIPs = new List<IPEndPoint>();

            public PendingConnection(IUser target, PeerConnection conn, Timer cancelTimer) {
                this.target = target;
                connection = conn;
                long.TryParse(target.UserId, out targetId);

                job = new JobTag<IPeerConnection>();

                if (conn != null) {
                    targetIP = conn.Remote.RemoteEndPoint;
                }
                this.cancelTimer = cancelTimer;
            }

            public void Resolve(PeerConnection conn) {
                connection = conn;
                if (cancelTimer != null) {
                    cancelTimer.Cancel();
                }
                job.Resolve(conn);
            }

            public void Reject(Exception e) {
                if (cancelTimer != null) {
                    cancelTimer.Cancel();
                }
                job.Reject(e);
            }

            public void Timeout() {
                Reject(new TimeoutException($"Connection attempt timed out"));
            }
        }

        private List<PendingConnection> pendingConns = new List<PendingConnection>();
        private Dictionary<NetConnection, PendingConnection> pendingConnLookup = new Dictionary<NetConnection, PendingConnection>();

        /// <summary>
        /// Use an existing ip to attempt a direct connection
        /// </summary>
        private void InitiatePeerConnection(IPEndPoint remote, bool isTarget) {
            var hailMsg = client.CreateMessage();
            Serialization.SerializeType(hailMsg, new PeerHailMessage(RealUser.RealUserId, isTarget, ClientVersion), GetMessageMeta());
            client.Connect(remote, hailMsg);

            Debug.Log($"initate peer connect to {remote}");
        }

        private KeyExchange keys;

        private ICryptor serverCryptor = null;

        public ConnectionStatus ConnectionStatus
        {
            get
            {
                switch (client.ConnectionStatus) {
                    case NetConnectionStatus.None:
                        return ConnectionStatus.None;
                    case NetConnectionStatus.Connected:
                        return ConnectionStatus.Connected;
                    case NetConnectionStatus.Disconnecting:
                        return ConnectionStatus.Disconnecting;
                    case NetConnectionStatus.Disconnected:
                        return ConnectionStatus.Disconnected;
                    default:
                        return ConnectionStatus.Unknown;
                }
            }
        }

        public bool CurrentRegion(out RegionData reg) {
            reg = default(RegionData);
            return false;
        }

        public Job<T> SendTransaction<T, In, Out>(Out message, Func<In, object, T> response, object callbackData = null)
                where In : new() where Out : ITransaction, new() {
            return transactions.Send(message, client.ServerConnection, response, callbackData);
        }

        public Job<T> SendTransaction<T, Out>(Out message, Transactions.ReadResponseFunc response, object callbackData = null)
                where Out : ITransaction, new() {
            return transactions.Send<T, Out>(message, client.ServerConnection, response, callbackData);
        }

        public Job<NetworkResult> SendGenericTransaction<Out>(Out message)
                where Out : ITransaction, new() {
            return SendTransaction<NetworkResult, Out>(message, Transactions.ReadGenericResponse);
        }

        public MessageMeta GetMessageMeta() {
            return new MessageMeta(ClientVersion, serverCryptor);
        }

        public void SendReliable(NetOutgoingMessage msg) {
            client.SendMessage(msg, NetDeliveryMethod.ReliableUnordered);
        }

        public void SendReliable<T>(T msg) where T : new() {
            var data = Serialization.SerializeMessage(client, msg, GetMessageMeta());
            SendReliable(data);
        }

        public void SendOrdered(NetOutgoingMessage msg) {
            client.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        public void SendOrdered<T>(T msg) where T : new() {
            SendOrdered(Serialization.SerializeMessage(client, msg, GetMessageMeta()));
        }

        public NetOutgoingMessage CreateDataMessage(ServerMessageType msgType) {
            var msg = client.CreateMessage();
            msg.Write((byte)msgType);
            return msg;
        }

        void HandleServerMessage(NetIncomingMessage inMsg) {
            var dataType = (ClientMessageType)inMsg.ReadByte();
            try {
                HandleDataMessage(inMsg, dataType);
            } catch (Exception e) {
                Debug.LogError($"Exception in client data handling; {dataType}:\n{e.Message}");
            }
        }

        void HandlePeerMessage(NetIncomingMessage inMsg) {
            PendingConnection conn;
            if (!pendingConnLookup.TryGetValue(inMsg.SenderConnection, out conn)) {
                Debug.LogWarning($"Client got data from unknown peer");
                return;
            }
            conn.connection.HandleData(inMsg, conn.target);
        }

        private FileTransfer fileTransfer;

        private void HandleNATIntro(NetIncomingMessage inMsg) {
            byte[] data = Convert.FromBase64String(inMsg.ReadString());
            var buf = new NetBuffer();
            buf.Write(data);
            buf.Position = 0; // Need to reset to start of buffer to read properly.
            var token = Serialization.DeserializeType<PeerConnectionToken>(buf, GetMessageMeta());

            if (token.initer != RealUser.RealUserId) {
                ReservePendingConnIP(token.initer, inMsg.SenderEndPoint);
                if (client.GetConnection(inMsg.SenderEndPoint) == null)
                {
                    lock(pendingConns) {
                        for (int i = 0; i < pendingConns.Count; i++) {
                            var current = pendingConns[i];
                            if (current.targetId == token.initer) {
                                if (current.testingIP == null) {
                                    current.testingIP = inMsg.SenderEndPoint;
                                    InitiatePeerConnection(inMsg.SenderEndPoint, false);
                                    Debug.Log($"Initing peer connection to {current.testingIP}");
                                } else {
                                    Debug.Log($"Peer connection attemp to {token.initer} already in flight");
                                }
                                return;
                            }
                        }
                        Debug.LogWarning($"Initing uninitiated peer conn");
                        InitiatePeerConnection(inMsg.SenderEndPoint, false);
                    }
                } else {
                    Debug.LogWarning($"Got NAT intro but already has connection");
                }
            } else {
                Debug.LogWarning($"Ignoring NAT token; {token.initer}, {token.remote}; {User.UserId}, {inMsg.SenderEndPoint}");
            }
        }

        void HandleMessage(NetIncomingMessage inMsg) {
            switch (inMsg.MessageType) {
                case NetIncomingMessageType.Data:
                    if (inMsg.SequenceChannel == 10) {
                        fileTransfer.HandleFileTransfer(inMsg);
                    } else if (inMsg.SenderConnection == client.ServerConnection) {
                        HandleServerMessage(inMsg);
                    } else {
                        HandlePeerMessage(inMsg);
                    }
                    break;
                case NetIncomingMessageType.ConnectionApproval:
                    if (inMsg.SenderConnection.RemoteHailMessage != null) {
                        var response = client.CreateMessage();
                        Serialization.SerializeType(response, new PeerHailMessage(RealUser.RealUserId, true, ClientVersion), GetMessageMeta());
                        inMsg.SenderConnection.Approve(response);
                    } else {
                        Debug.LogWarning("Invalid connection attempt");
                        inMsg.SenderConnection.Deny();
                    }
                    break;
                case NetIncomingMessageType.StatusChanged:
                    var newStatus = (NetConnectionStatus)inMsg.ReadByte();
                    Debug.Log("client status update " + newStatus);

                    switch (newStatus) {
                        case NetConnectionStatus.Connected:
                            if (inMsg.SenderConnection.RemoteHailMessage != null) {
                                var hailMsg = Serialization.DeserializeType<PeerHailMessage>(inMsg.SenderConnection.RemoteHailMessage, new MessageMeta(0, null));
                                HandlePeerConnect(hailMsg, inMsg.SenderConnection);
                            } else {
                                Debug.LogWarning($"{User.UserId} got connection without hail, local hail: {inMsg.SenderConnection.LocalHailMessage != null}");
                            }
                            break;
                        case NetConnectionStatus.Disconnected:
                            fileTransfer.HandleDisconnect(inMsg.SenderEndPoint);
                            if (inMsg.SenderEndPoint == client.ServerConnection.RemoteEndPoint) {
                                Debug.Log($"Client disconnected from server");
                                Running = false;
                            } else {
                                HandlePeerDisconnect(inMsg);
                            }
                            break;
                    }
                    break;

                case NetIncomingMessageType.NatIntroductionSuccess:
                    HandleNATIntro(inMsg);
                    break;

                case NetIncomingMessageType.DebugMessage:
                case NetIncomingMessageType.VerboseDebugMessage:
                    Debug.Log(inMsg.ReadString());
                    break;

                case NetIncomingMessageType.WarningMessage:
                    Debug.LogWarning(inMsg.ReadString());
                    break;

                case NetIncomingMessageType.ErrorMessage:
                    Debug.LogError(inMsg.ReadString());
                    break;
            }
        }

        private static Dictionary<int, Action<Client, ClientMessageType, NetIncomingMessage>> DataHandlers = new Dictionary<int, Action<Client, ClientMessageType, NetIncomingMessage>>();

        private static void AddDataHandler(ClientMessageType msgType, Action<Client, ClientMessageType, NetIncomingMessage> handler) {
            DataHandlers[(int)msgType] = handler;
        }

        private static ClientMessageType GetMessageType<T>() {
            var attrib = Attribute.GetCustomAttribute(typeof(T), typeof(ClientMessageAttribute));
            if (attrib == null) {
                throw new NotImplementedException($"{typeof(T)} is not a valid client message");
            }
            var msgAttrib = (ClientMessageAttribute)attrib;
            return msgAttrib.type;
        }

        private static void AddDataHandler<T>(Action<Client, ClientMessageType, T, NetIncomingMessage> handler) where T : new() {
            AddDataHandler(GetMessageType<T>(), (client, type, msg) => {
                var obj = Serialization.DeserializeMessage<T>(msg, msg.SenderConnection);
                handler(client, type, obj, msg);
            });
        }

        public static void AddLobbyDataHandler<T>(Action<Lobby, T> handler) where T : LobbyMessage, new() {
            AddDataHandler<T>((client, type, obj, msg) => {
                bool wasKnown;
                var lobby = client.GetLobby(obj.lobbyId, out wasKnown);
                if (lobby != null) {
                    handler(lobby, obj);
                } else {
                    if (wasKnown) {
                        Debug.LogWarning($"received message for old lobby {obj.lobbyId} ({type}, user {client.User.UserId})");
                    } else {
                        Debug.LogError($"lobby not found: {obj.lobbyId} ({type}, user {client.User.UserId})");
                    }
                }
            });
        }

        static Client() {
            SetupDataHandlers();
        }

        public void Poll() {
            int wait = 500;

            if (UpdateTimers()) {
                wait = 50;
            }

            if (fileTransfer.UpdateFileSenders()) {
                wait = 1;
            }

            if (UpdateRelays()) {
                wait = 1;
            }

            NetIncomingMessage inMsg;
            while ((inMsg = client.WaitMessage(wait)) != null) {
                HandleMessage(inMsg);
                client.Recycle(inMsg);
            }
        }

        private bool UpdateRelays() {
            lock (activeRelays) {
                if (activeRelays.Count == 0) {
                    return false;
                }
                updateRelays.Clear();
                foreach (var r in activeRelays) {
                    updateRelays.Add(r);
                }
            }
            for (int i = updateRelays.Count - 1; i >= 0; i--) {
                if (updateRelays[i].conn.Poll()) {
                    updateRelays.RemoveAt(i);
                }
            }
            if (updateRelays.Count > 0) {
                lock (activeRelays) {
                    foreach (var r in updateRelays) {
                        activeRelays.Remove(r);
                    }
                    return activeRelays.Count > 0;
                }
            } else {
                return true;
            }
        }

        private List<PendingRelay> updateRelays = new List<PendingRelay>();

        public void PollSync() {
            UpdateTimers();
            fileTransfer.UpdateFileSenders();
            UpdateRelays();

            NetIncomingMessage inMsg;
            while ((inMsg = client.ReadMessage()) != null) {
                HandleMessage(inMsg);
                client.Recycle(inMsg);
            }
        }
    }
}
