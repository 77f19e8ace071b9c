/*
 * Implements IClient on Photon PUN. The constructor registers the local player as the client's
 * user and publishes its name and avatar as player properties once the platform jobs finish.
 * Starting or joining a lobby goes through the RPC layer, and the resulting current room is then
 * wrapped and registered with Network. Lobby search filters, sorts and trims Photon's room list
 * locally. A peer connection first sends a transaction and tries a direct link, then falls back to
 * a connection held by Network.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Quatevik.Async;
using SlapNetwork.STUN;
using UnityEngine;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace SlapNetwork.Impl.Photon {
    /// <summary>
    /// A client logged in to Photon: lobbies are Photon rooms, found through the lobby's room
    /// listing; user data is the local stats backend; peer connections try a direct STUN/Lidgren
    /// link first and fall back to Photon events.
    /// </summary>
    public class Client : IClient {
        /// <summary>
        /// Used as the timeout for every p2p.RequestConnection call.
        /// </summary>
        const float P2PTimeout = 10f;

        private SlapnetPhotonRPCs rpcs;
        private Network network;
        private STUNLidgrenP2P p2p;
        private IUserStats stats;
        /// <summary>
        /// Starts true and is only cleared by Disconnect.
        /// </summary>
        private bool connected = true;

        public Client(SlapnetPhotonRPCs rpcs, Network network, STUNLidgrenP2P p2p, IUserStats stats, IPlatformInterface platform) {
            this.rpcs = rpcs;
            this.network = network;
            this.p2p = p2p;
            this.stats = stats;
            Platform = platform;

            // The user is bound to the local Player, so RequestConnection can refuse a request to
            // connect to itself.
            var user = SlapnetUserLookup.Get(PhotonNetwork.LocalPlayer.UserId, network);
            user.SetPlayer(PhotonNetwork.LocalPlayer);
            User = user;

            // Other players read the name and avatar from the local player's properties.
            platform.GetUsername().Then(name => {
                var props = new PhotonHashtable();
                props[SlapnetPhotonUser.NameKey] = name;
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            }, err => Debug.LogException(err));
            platform.GetAvatar().Then(tex => {
                var props = new PhotonHashtable();
                // The avatar bytes and their MIME type go under separate keys in one property
                // update.
                props[Network.AvatarDataKey] = tex.data;
                props[Network.AvatarTypeKey] = tex.mimeType;
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            }, err => Debug.LogException(err));
        }

        public IUser User { get; private set; }

        public IPlatformInterface Platform { get; private set; }

        public ConnectionStatus ConnectionStatus {
            get { return connected && PhotonNetwork.IsConnected ? ConnectionStatus.Connected : ConnectionStatus.Disconnected; }
        }

        public bool CurrentRegion(out RegionData region) {
            region = SlapnetPhotonRPCs.ToRegion(PhotonNetwork.CloudRegion);
            // The region is converted even when CloudRegion is null, so the returned bool tells
            // the caller whether to use it.
            return PhotonNetwork.CloudRegion != null;
        }

        public void SendTestMessage(string msg) {
            Debug.Log(msg);
        }

        /// <summary>
        /// Writes each stat synchronously and always resolves OK.
        /// </summary>
        public Job<NetworkResult> SetUserData(UserData data) {
            foreach (var item in data.intData) {
                stats.SetIntStat(item.key, item.value);
            }
            foreach (var item in data.floatData) {
                stats.SetFloatStat(item.key, item.value);
            }
            return Job<NetworkResult>.Resolved(NetworkResult.OK);
        }

        public Job<UserData> GetUserData(UserDataRequest request) {
            return Job<UserData>.Resolved(network.GetLocalUserData(request));
        }

        /// <summary>
        /// Reads CurrentRoom, so it only works after a create or join job has resolved.
        /// </summary>
        private ILobby OpenLobby() {
            var id = SlapnetLobbyIdLookup.Get(PhotonNetwork.CurrentRoom.Name, network);
            var lobby = new SlapnetPhotonLobby(id, this, rpcs, network);
            network.LobbyStarted(lobby);
            return lobby;
        }

        public Job<ILobby> StartLobby(LobbyStartParams args) {
            return rpcs.CreateRoom(null, args).Then<ILobby>(OpenLobby);
        }

        public Job<ILobby> JoinLobby(ILobbyId id, LobbyJoinParams args) {
            return rpcs.JoinRoom(id.Id).Then<ILobby>(OpenLobby);
        }

        public ILobbySearchParams CreateLobbySearchParams() {
            return new SlapLobbySearchParams();
        }

        public Job<List<LobbyListResult>> ListLobbies(ILobbySearchParams args) {
            // Throws InvalidCastException for search params that did not come from
            // CreateLobbySearchParams.
            var search = (SlapLobbySearchParams)args;
            return rpcs.ListRooms().Then(rooms => {
                var found = rooms.FindAll(info => Matches(info, search));
                found.Sort((a, b) => Compare(a, b, search));
                // A maxResults of zero or less means no limit; with 12 matches and a maxResults of
                // 5, RemoveRange(5, 7) keeps the first five after sorting.
                if (search.maxResults > 0 && found.Count > search.maxResults) {
                    found.RemoveRange(search.maxResults, found.Count - search.maxResults);
                }
                var room = PhotonNetwork.CurrentRoom;
                var results = new List<LobbyListResult>(found.Count);
                foreach (var info in found) {
                    var id = SlapnetLobbyIdLookup.Get(info.Name, network);
                    // The shared id object keeps the latest listing, which is what lets
                    // RequestFullData answer for rooms the player is not in.
                    id.Listing = info;
                    // IsOwner is only set for the current room, and only when the local player is
                    // its master client.
                    bool owner = room != null && room.Name == info.Name && room.masterClientId == PhotonNetwork.LocalPlayer.ActorNumber;
                    results.Add(new LobbyListResult(id, owner ? LobbyListResult.Flags.IsOwner : LobbyListResult.Flags.None));
                }
                return results;
            });
        }

        static string StringProp(RoomInfo info, string key) {
            object value;
            // A missing key or a null value reads as an empty string, so an Equal filter on ""
            // matches rooms that lack the key.
            return info.CustomProperties.TryGetValue(key, out value) && value != null ? value.ToString() : string.Empty;
        }

        static bool IntProp(RoomInfo info, string key, out int value) {
            // Numbers are parsed from their string form, so a missing or non-numeric property
            // fails.
            return int.TryParse(StringProp(info, key), out value);
        }

        static bool Matches(RoomInfo info, SlapLobbySearchParams search) {
            foreach (var filter in search.strings) {
                bool equal = StringProp(info, filter.key) == (filter.value ?? string.Empty);
                // Any comparison other than Equal means not-equal; for example, filter Equal "eu"
                // against a room value "us" gives equal = false when true was wanted, so the room
                // is rejected.
                if (equal != (filter.Comp == LobbySearchParams.StringComparison.Equal)) {
                    return false;
                }
            }
            foreach (var filter in search.ints) {
                int value;
                if (!IntProp(info, filter.key, out value)) {
                    // A room with no parsable value for an int filter is excluded, whatever the
                    // comparison is.
                    return false;
                }
                // The room's value is on the left, so Less keeps rooms whose value is below the
                // filter value.
                int cmp = value.CompareTo(filter.value);
                switch (filter.Comp) {
                    case LobbySearchParams.NumComparison.Equal: if (cmp != 0) return false; break;
                    case LobbySearchParams.NumComparison.NotEqual: if (cmp == 0) return false; break;
                    case LobbySearchParams.NumComparison.Less: if (cmp >= 0) return false; break;
                    case LobbySearchParams.NumComparison.LessEqual: if (cmp > 0) return false; break;
                    case LobbySearchParams.NumComparison.Greater: if (cmp <= 0) return false; break;
                    case LobbySearchParams.NumComparison.GreaterEqual: if (cmp < 0) return false; break;
                }
            }
            // A room without a player limit always has open slots.
            return info.MaxPlayers == 0 || info.MaxPlayers - info.PlayerCount >= search.minSlots;
        }

        static int Compare(RoomInfo a, RoomInfo b, SlapLobbySearchParams search) {
            // Sortings apply in order, and later ones only break ties; int.TryParse leaves a
            // missing or unparsable value at 0.
            foreach (var sort in search.sortings) {
                int va, vb;
                IntProp(a, sort.key, out va);
                IntProp(b, sort.key, out vb);
                if ((sort.Mode & SlapLobbySearchParams.SortFlags.NearValue) != 0) {
                    va = Math.Abs(va - sort.nearValue);
                    // With a nearValue of 10, values 7 and 14 become 3 and 4, so 7 sorts first
                    // unless Desc is set.
                    vb = Math.Abs(vb - sort.nearValue);
                }
                int cmp = va.CompareTo(vb);
                if (cmp != 0) {
                    return (sort.Mode & SlapLobbySearchParams.SortFlags.Desc) != 0 ? -cmp : cmp;
                }
            }
            return 0;
        }

        public Job<IPeerConnection> RequestConnection(IUser toUser) {
            var user = toUser as SlapnetPhotonUser;
            // Users from other backends are refused with the same message as the local user.
            if (user == null || user == User) {
                return Job<IPeerConnection>.Rejected(new Exception("Can't connect to own user"));
            }
            if (user.Player == null) {
                return Job<IPeerConnection>.Rejected(new Exception("User " + user.UserId + " is not in the room"));
            }
            // The peer links back with our peer data; its link then waits in p2p under this user.
            return network.SendTransaction(TransactionType.RequestPeerConnection, user.Player, p2p.PeerData.Serialize())
                .Then(_ => {
                    bool master;
                    // The out value master is required by the signature and not used here.
                    return p2p.RequestConnection(default(STUNLidgrenP2P.P2PData), user, P2PTimeout, out master);
                })
                .Then(conn => Job<IPeerConnection>.Resolved(conn), err => {
                    Debug.LogWarning("Direct connection to " + user.UserId + " failed, using Photon: " + err.Message);
                    // Any failure, whether in the transaction or in the direct link, lands here;
                    // the Photon fallback is only used while the player is still in the room,
                    // otherwise the original error is passed on.
                    if (user.Player == null) {
                        return Job<IPeerConnection>.Rejected(err);
                    }
                    return Job<IPeerConnection>.Resolved(network.GetOrStartPeerConn(user));
                });
        }

        public Job<IPeerConnection> TryRequestP2PConn(IUser user, string data) {
            bool master;
            // Uses peer data from the serialized string instead of an empty default, with the same
            // timeout.
            return p2p.RequestConnection(STUNLidgrenP2P.P2PData.Deserialize(data), user, P2PTimeout, out master);
        }

        public void Disconnect() {
            // Cleared first, so ConnectionStatus already reports Disconnected while teardown runs.
            connected = false;
            network.ClientDisconnected(this);
            network.Cleanup();
            rpcs.Disconnect();
        }

        public Job<NetworkResult> Delete() {
            // Resolves with a failed result instead of rejecting the Job.
            return Job<NetworkResult>.Resolved(new NetworkResult(false, ResponseCode.NotImplemented, "Photon keeps no user account"));
        }
    }
}
