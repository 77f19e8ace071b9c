/*
 * Photon-backed network layer. Connect gets a platform login token, connects the RPC object, and
 * then obtains a running P2P client before it builds a Client. Room callbacks (joins, leaves,
 * property and master changes) are routed to the lobby whose id matches the current room name.
 * Pending avatar requests are tracked per user and peer connections per player, and incoming
 * Photon events are dispatched by code to a peer connection or to the transaction handler. Leaving
 * a room or disconnecting rejects pending avatar jobs, clears transactions and closes every peer
 * connection. DummyUserStats keeps stats in memory only.
 */
using System.Collections.Generic;
using System.Collections;
using System;


using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

using UnityEngine;
using Quatevik.Async;

using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun.UtilityScripts;
using UnityEngine.Networking;
using SlapNetwork.STUN;

namespace SlapNetwork.Impl.Photon {
    /// <summary>
    /// Used as the rejection reason for pending avatar jobs when the client disconnects, so callers
    /// can tell this apart from other failures.
    /// </summary>
    public class DisconnectException : Exception {
        public DisconnectException(string msg) : base(msg) { }
    }

    public class Network : INetwork, IOnEventCallback, ITransactionHandler {
        /// <summary>
        /// Custom player property keys: one holds the avatar bytes, the other a type string such as
        /// "image/png".
        /// </summary>
        public const string AvatarDataKey = "__avatar";
        public const string AvatarTypeKey = "__avtype";

        private IUserStats userStatsBackend;
        private SlapnetPhotonTransactions transactions;
        private STUNLidgrenP2P p2pClient;

        /// <summary>
        /// Without a backend, stats live only in a DummyUserStats and do not survive a restart.
        /// </summary>
        public Network() : this(new DummyUserStats()) { }

        public Network(IUserStats statsBackend) {
            // Registering is what makes Photon call OnEvent on this object.
            PhotonNetwork.AddCallbackTarget(this);
            userStatsBackend = statsBackend;
            transactions = new SlapnetPhotonTransactions(this);
        }

        List<Client> currentClients = new List<Client>();
        Dictionary<string, SlapnetPhotonLobby> currentLobbies = 
            new Dictionary<string, SlapnetPhotonLobby>();
        /// <summary>
        /// Each user has at most one pending request, and repeated requests share it. GotAvatar
        /// resolves the request; PlayerLeft and CleanupJobs reject it.
        /// </summary>
        Dictionary<IUser, JobTag<TextureData>> avatarJobs = new Dictionary<IUser, JobTag<TextureData>>();

        /// <summary>
        /// A running client is reused. A stopped one is replaced by a new client made for the local
        /// player's user, which is stored before the PushToUnity job is returned.
        /// </summary>
        private Job<STUNLidgrenP2P> GetP2PClient() {
            if (p2pClient != null) {
                if (p2pClient.IsRunning) {
                    return Job.Resolved(p2pClient);
                }
                Debug.LogWarning("P2P client has been closed, recreating it");
            }
            return STUNLidgrenP2P.Create(this, GetUserForId(PhotonNetwork.LocalPlayer.UserId), true)
                .Then<STUNLidgrenP2P>((STUNLidgrenP2P p2p) => {
                    p2pClient = p2p;
                    return SlapNetMessagePump.PushToUnity(p2p);
                });
        }

        public Job<IClient> Connect(IPlatformInterface platformUser, ConnectParams args) {
            SlapNetMessagePump.EnsureInstance();
            var rpcs = SlapnetPhotonRPCs.Instance;
            rpcs.CurrentNetwork = this;

            // The steps run in order: login token, then RPC connect, then the P2P client, then the
            // Client. A failure at any step fails the returned job.
            return platformUser.GetLoginToken().Then(
                (token) => rpcs.Connect(token, args)
            ).Then(() => {
                return GetP2PClient().Then<IClient>((STUNLidgrenP2P p2p) => {
                    // Photon can drop while the STUN step runs; in that case the P2P client is
                    // stopped and the job fails instead of returning a dead client.
                    if (!PhotonNetwork.IsConnected) {
                        Cleanup();
                        throw new Exception("Photon disconnected while fetching STUN data");
                    }
                    var client = new Client(rpcs, this, p2p, userStatsBackend, platformUser);
                    // The first client in this list serves GetLocalPlatformId and incoming
                    // peer-connection requests.
                    currentClients.Add(client);
                    return client;
                });
            });
        }

        /// <summary>
        /// Only the P2P client is stopped; lobbies, avatar jobs and peer connections are left as
        /// they are.
        /// </summary>
        public void Cleanup() {
            if (p2pClient != null) {
                p2pClient.Stop();
                p2pClient = null;
            }
        }

        public ILobbyId GetLobbyForId(string id) {
            return SlapnetLobbyIdLookup.Get(id, this);
        }

        public IUser GetUserForId(string id) {
            return SlapnetUserLookup.Get(id, this);
        }

        public Job<RegionData[]> GetAvailableRegions() {
            return SlapnetPhotonRPCs.Instance.GetRegions();
        }

        /// <summary>
        /// Lobbies are keyed by room name. The result is null outside a room or when no lobby was
        /// registered for the room.
        /// </summary>
        private SlapnetPhotonLobby GetActiveLobby() {
            var room = PhotonNetwork.CurrentRoom;
            if (room != null) {
                SlapnetPhotonLobby res;
                currentLobbies.TryGetValue(room.Name, out res);
                return res;
            }

            return null;
        }

        public Player GetPlayerForId(string userid) {
            if (PhotonNetwork.CurrentRoom != null) {
                foreach (var player in PhotonNetwork.CurrentRoom.Players.Values) {
                    if (player.UserId == userid) {
                        return player;
                    }
                }
            }
            return null;
        }

        public void PlayerJoined(Player newPlayer) {
            Debug.Log("A player joined: " + newPlayer.UserId);
            var user = SlapnetUserLookup.Get(newPlayer.UserId, this);
            // Binds the Photon player to the cached user, so later user lookups see this player.
            user.SetPlayer(newPlayer);
            var active = GetActiveLobby();
            if (active != null) {
                active.MembersUpdated(newPlayer, false);
            }
        }

        public void PlayerLeft(Player otherPlayer) {
            Debug.Log("A player left");
            var user = SlapnetUserLookup.Get(otherPlayer.UserId, this);
            JobTag<TextureData> avJob;
            // A player who has left can no longer publish an avatar, so the pending request is
            // rejected now instead of waiting forever.
            if (avatarJobs.TryGetValue(user, out avJob)) {
                avJob.Reject(new Exception("User left room"));
                avatarJobs.Remove(user);
            }
            // Connections and transactions for the player are dropped before the lobby is told,
            // which it is with left=true.
            CloseConnsForPlayer(otherPlayer);
            transactions.PlayerDisconnect(otherPlayer);
            var active = GetActiveLobby();
            if (active != null) {
                active.MembersUpdated(otherPlayer, true);
            }
        }

        public void RoomPropsUpdated(PhotonHashtable newProps) {
            var active = GetActiveLobby();
            if (active != null) {
                active.DataUpdated(newProps);
            }
        }

        public void MasterClientChanged(Player newMaster) {
            var active = GetActiveLobby();
            if (active != null) {
                active.OwnerChanged();
            }
        }

        public void LobbyStarted(SlapnetPhotonLobby lobby) {
            // RealId.Id is the key GetActiveLobby compares with the room name. Players already in
            // the room get their user bound here; the local player is skipped.
            currentLobbies[lobby.RealId.Id] = lobby;
            foreach (var entry in PhotonNetwork.CurrentRoom.Players) {
                if (entry.Value != PhotonNetwork.LocalPlayer) {
                    SlapnetUserLookup.Get(entry.Value.UserId, this).SetPlayer(entry.Value);
                }
            }
        }

        public void LobbyClosed(SlapnetPhotonLobby lobby) {
            currentLobbies.Remove(lobby.RealId.Id);
        }

        public void CleanupJobs() {
            if (avatarJobs.Count > 0) {
                // The dictionary is swapped before the loop, so a rejection callback that requests
                // a new avatar adds to the new dictionary, not to the one being iterated.
                var avatarJobsCopy = avatarJobs;
                avatarJobs = new Dictionary<IUser, JobTag<TextureData>>();
                foreach (var tag in avatarJobsCopy) {
                    tag.Value.Reject(
                        new DisconnectException("Client disconnected")
                    );
                }
                avatarJobsCopy.Clear();
            }
            transactions.ClearAll();
            CloseAllConns();
        }

        public void ClientDisconnected(Client cli) {
            currentClients.Remove(cli);
            CleanupJobs();
        }

        public void LeftRoom() {
            CleanupJobs();
        }

        public Client GetClientForUser(IUser user) {
            foreach (var client in currentClients) {
                if (client.User == user) {
                    return client;
                }
            }

            return null;
        }

        public void GotAvatar(Player player, object data, object typedata) {
            var user = SlapnetUserLookup.Get(player.UserId, this);
            JobTag<TextureData> tag;
            // Only a pending request is resolved; avatar data nobody asked for is ignored.
            // typedata must be a string and data a byte[], or the cast throws.
            if (avatarJobs.TryGetValue(user, out tag)) {
                avatarJobs.Remove(user);
                var td = new TextureData((string)typedata, (byte[])data);
                tag.Resolve(td);
            }
        }

        /// <summary>
        /// Scans the room for the user. If the avatar is already in their custom properties, a
        /// resolved job is returned at once, with "image/png" as the type when none is set.
        /// Otherwise the pending job is returned. For example, two calls before the data arrive get
        /// the same job.
        /// </summary>
        public Job<TextureData> RequestAvatar(IUser forUser) {
            var room = PhotonNetwork.CurrentRoom;
            if (room != null) {
                var id = forUser.UserId;
                foreach (var entry in room.Players) {
                    var player = entry.Value;
                    if (player.UserId == id) {
                        object avdata;
                        object avtype;
                        if (player.CustomProperties.TryGetValue(AvatarDataKey, out avdata)) {
                            var typestr = "image/png";
                            if (player.CustomProperties.TryGetValue(AvatarTypeKey, out avtype)) {
                                typestr = (string)avtype;
                            } else {
                                Debug.LogWarning("Got no type for avatar data");
                            }
                            return Job<TextureData>.Resolved(new TextureData(typestr, (byte[])avdata));
                        }
                        var rusr = SlapnetUserLookup.Get(id, this);
                        JobTag<TextureData> tag;
                        if (!avatarJobs.TryGetValue(rusr, out tag)) {
                            avatarJobs[rusr] = tag = new JobTag<TextureData>();
                        }
                        return tag.Job;
                    }
                }
                // The room exists, but no player in it has this user id.
                return Job<TextureData>.Rejected(new Exception("User not connected"));
            } else {
                return Job<TextureData>.Rejected(new Exception("No active room"));
            }
        }

        /// <summary>
        /// Each requested key is answered from the stats backend. Both stats classes here return 0
        /// for a key they do not have.
        /// </summary>
        public UserData GetLocalUserData(UserDataRequest req) {
            var ints = new List<UserData.DataItem<int>>(req.ints.Count);
            foreach (var key in req.ints) {
                ints.Add(new UserData.DataItem<int>(key, userStatsBackend.GetIntStat(key)));
            }
            var floats = new List<UserData.DataItem<float>>(req.floats.Count);
            foreach (var key in req.floats) {
                floats.Add(new UserData.DataItem<float>(key, userStatsBackend.GetFloatStat(key)));
            }
            return new UserData(ints, floats);
        }

        public Job<string> GetLocalPlatformId() {
            if (currentClients.Count > 0) {
                // Only the first connected client is asked.
                return currentClients[0].Platform.GetPlatformId();
            }
            return Job<string>.Rejected(new Exception("No available connected clients"));
        }

        #region Peer Conns
        List<SlapnetPhotonPeerConn> activePeerConns = new List<SlapnetPhotonPeerConn>();

        /// <summary>
        /// Keeps one connection per player: an existing one is returned, and only otherwise is a
        /// new one made and registered.
        /// </summary>
        public SlapnetPhotonPeerConn GetOrStartPeerConn(SlapnetPhotonUser realUser) {
            var ply = realUser.Player;
            var existing = GetActivePeerConn(ply);
            if (existing != null) {
                return existing;
            }
            var conn = new SlapnetPhotonPeerConn(realUser, ply, this);
            PeerConnStarted(conn);
            return conn;
        }

        public void PeerConnStarted(SlapnetPhotonPeerConn conn) {
            activePeerConns.Add(conn);
        }

        public void PeerConnClosed(SlapnetPhotonPeerConn conn) {
            activePeerConns.Remove(conn);
        }

        private SlapnetPhotonPeerConn GetActivePeerConn(Player forPlayer) {
            var id = forPlayer.UserId;

            // Scanning backwards returns the most recently added connection for this user id.
            for (int i=activePeerConns.Count-1; i >= 0; i--) {
                if (activePeerConns[i].Player.UserId == id) {
                    return activePeerConns[i];
                }
            }
            return null;
        }

        private void CloseConnsForPlayer(Player player) {
            List<SlapnetPhotonPeerConn> toClose = null;
            // Matches are collected first because removing from the list inside the foreach would
            // throw.
            foreach (var conn in activePeerConns) {
                // This compares the Player reference, while GetActivePeerConn compares UserId.
                if (conn.Player == player) {
                    if (toClose == null) {
                        toClose = new List<SlapnetPhotonPeerConn>();
                    }
                    toClose.Add(conn);
                }
            }

            if (toClose != null) {
                Debug.Log("Closing "+toClose.Count+" peer conns for player");
                foreach (var conn in toClose) {
                    conn.GotClosed();
                    activePeerConns.Remove(conn);
                }
            }
        }

        private void CloseAllConns() {
            if (activePeerConns.Count > 0) {
                // The list is copied and cleared before GotClosed runs, so callbacks that call
                // PeerConnClosed or start new connections cannot change the list being iterated.
                var conns = new List<SlapnetPhotonPeerConn>(activePeerConns);
                activePeerConns.Clear();
                Debug.Log("Closing "+conns.Count+" active peer conns");
                foreach (var conn in conns) {
                    conn.GotClosed();
                }
            }
        }
        #endregion
        #region Photon events
        /// <summary>
        /// The sending side must raise events with these same codes.
        /// </summary>
        const byte PeerConnDataEvent = 50;
        const byte TransactionRequestEvent = 52;
        const byte TransactionResponseEvent = 53;

        Player PlayerForIndex(int idx) {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) {
                return null;
            } else {
                // Photon's event sender is an actor number, which GetPlayer maps to a room player.
                return room.GetPlayer(idx);
            }
        }
 
        public void OnEvent(EventData photonEvent) {
            var sender = PlayerForIndex(photonEvent.Sender);
            switch (photonEvent.Code) {
                case PeerConnDataEvent:
                    if (sender != null) {
                        var conn = GetActivePeerConn(sender);
                        if (conn != null) {
                            conn.GotData((byte[])photonEvent.CustomData);
                        } else {
                            Debug.LogWarning("Got peerconn data for inactive peer conn; " + sender.UserId);
                        }
                    } else {
                        Debug.LogWarning("Got peerconn event from null player??");
                    }
                    break;
                case TransactionRequestEvent:
                    // Transaction handlers receive the sender even when it is null.
                    transactions.HandleTransactionRequest(sender, photonEvent);
                    break;
                case TransactionResponseEvent:
                    transactions.HandleTransactionResponse(sender, photonEvent);
                    break;
            }
        }
        #endregion

        public Job<object> SendTransaction(TransactionType type, Player target, object data) {
            return transactions.RequestTransaction(target, type, data);
        }

        /// <summary>
        /// Each request type answers through resp with either a value or a string error code
        /// ("exception", "conn-failed", "no-clients", "not-implemented").
        /// </summary>
        public void HandleTransaction(Player requester, TransactionType type, object data, ITransactionsResponse resp) {
            switch (type) {
                case TransactionType.RequestUserdata:
                    resp.Resolve(SlapnetPhotonUser.PrepareUserData(userStatsBackend, data));
                    break;
                case TransactionType.RequestPlatformId:
                    // The answer comes later, when the platform id job settles.
                    GetLocalPlatformId().Then((id) => {
                        resp.Resolve(id);
                    }, (err) => {
                        Debug.LogException(err);
                        resp.Reject("exception", err.Message);
                    });
                    break;
                case TransactionType.RequestPeerConnection:
                    if (currentClients.Count > 0) {
                        // The request data is cast to string and handed to the first client's P2P
                        // request. The transaction resolves with "success" only after that
                        // connection job resolves.
                        currentClients[0].TryRequestP2PConn(GetUserForId(requester.UserId), (string)data)
                            .Then((conn) => {
                                resp.Resolve("success");
                            }, (err) => {
                                resp.Reject("conn-failed", err.Message);
                            });
                    } else {
                        resp.Reject("no-clients", "no clients available");
                    }
                    break;
                default:
                    resp.Reject("not-implemented", "request type not implemented: "+type);
                    break;
            }
        }
    }

    /// <summary>
    /// In-memory stats with the same zero-for-missing reads as FileUserStats, but no file and no
    /// dirty flag.
    /// </summary>
    class DummyUserStats : IUserStats {
        Dictionary<string, int> ints = new Dictionary<string, int>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        
        public float GetFloatStat(string key) {
            float val;
            floats.TryGetValue(key, out val);
            return val;
        }

        public int GetIntStat(string key) {
            int val;
            ints.TryGetValue(key, out val);
            return val;
        }

        public void SetFloatStat(string key, float value) {
            floats[key] = value;
        }

        public void SetIntStat(string key, int value) {
            ints[key] = value;
        }
    }
}
