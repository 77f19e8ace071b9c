/*
 * Presents the current Photon room as a lobby, which is active only while
 * PhotonNetwork.CurrentRoom has this lobby's id as its name; outside it, reads return empty values
 * or defaults. Room custom properties are mirrored as strings in localLobbyData. SetLobbyData
 * batches writes into propsToPush, and a signal flushes them through SendData; SetLobbyDataNow
 * writes at once. A per-key count of this client's own writes lets DataUpdated skip the echoes of
 * those writes, so stale values do not overwrite newer local ones. Per-user data lives under a
 * "/u/<id>/" key prefix, is hidden from GetAllData, and is cleared on Leave or by the owner when a
 * member leaves.
 */
using System.Collections.Generic;
using Photon.Realtime;
using Photon.Pun;
using ExitGames.Client.Photon;
using System.Collections;
using System;
using Quatevik.Async;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace SlapNetwork.Impl.Photon {
    public class SlapnetPhotonLobby : ILobby {
        public ILobbyId LobbyId { get; private set; }

        public SlapnetPhotonLobbyId RealId { get; private set; }

        public LobbyStatus Status {
            get {
                // Status is worked out again from the current room on every read.
                if (GetRealRoom() != null) return LobbyStatus.Active;
                return LobbyStatus.Closed;
            }
        }

        public IUser Owner {
            get {
                var room = GetRealRoom();
                if (room != null) {
                    // The owner is the room's master client; this is null if that player cannot be
                    // found.
                    var ownerPly = room.GetPlayer(room.masterClientId);
                    if (ownerPly != null) {
                        return network.GetUserForId(ownerPly.UserId);
                    }
                }
                return null;
            }
        }

        public event Action OnDataUpdated;
        public event Action OnMembersUpdated;
        public event Action OnOwnerChanged;
        public event Action<LobbyChat> OnGotChat;

        private Network network;
        private Client client;
        private SlapnetPhotonRPCs rpcs;
        private string idStr;
        private SlapnetPhotonRPCs.SignalTag updateSignal;

        private Room GetRealRoom() {
            var room = PhotonNetwork.CurrentRoom;
            if (room != null && room.Name == idStr) {
                return room;
            }
            return null;
        }

        public SlapnetPhotonLobby(SlapnetPhotonLobbyId id, Client client, 
                SlapnetPhotonRPCs rpcs, Network network) {
            LobbyId = id;
            RealId = id;
            this.idStr = id.Id;
            this.client = client;
            this.rpcs = rpcs;
            this.network = network;

            // Calling updateSignal.Set() later causes SendData to run through the RPC object;
            // Leave stops the signal.
            updateSignal = rpcs.RequestSignal(SendData);

            var inRoom = GetRealRoom();
            if (inRoom != null) {
                // Seeds the local mirror from properties the room already has, converted with
                // ToString.
                foreach(DictionaryEntry kvp in inRoom.CustomProperties) {
                    localLobbyData[kvp.Key.ToString()] = kvp.Value.ToString();
                }
            }
        }

        public void MembersUpdated(Player player, bool left) {
            // Only the owner clears a leaving member's keys, so one client issues the clear.
            if (left && Owner == client.User) {
                ClearUser(player.UserId);
            }
            if (OnMembersUpdated != null)
                OnMembersUpdated();
        }

        // Store local changes so that the next data update for the same
        // key doesn't overwrite our changes
        private Dictionary<string, string> localLobbyData = new Dictionary<string, string>();
        /// <summary>
        /// User-data keys this client set through SetUserData; Leave blanks them.
        /// </summary>
        private HashSet<string> localProps = new HashSet<string>();
        /// <summary>
        /// For each key, the number of this client's own writes whose echo has not yet arrived.
        /// </summary>
        private Dictionary<string, int> locallySetProps = new Dictionary<string, int>();
        private PhotonHashtable propsToPush = new PhotonHashtable();

        private void IncLocalSetProp(string key) {
            int count;
            locallySetProps.TryGetValue(key, out count);
            locallySetProps[key] = count+1;
        }

        /// <summary>
        /// Returns true when no local write is pending, which means the value came from someone
        /// else; otherwise it consumes one pending write. For example, after two SetLobbyDataNow
        /// writes to "a" the count is 2, so the next two updates for "a" are skipped and the third
        /// is applied.
        /// </summary>
        private bool DecLocalSetProp(string key) {
            int count;
            if (locallySetProps.TryGetValue(key, out count) && count > 0) {
                locallySetProps[key] = count-1;
                return false;
            }
            return true;
        }

        public void DataUpdated(PhotonHashtable newProps) {
            bool anyChanged = false;
            foreach(DictionaryEntry kvp in newProps) {
                var key = kvp.Key.ToString();
                var val = kvp.Value.ToString();
                if (DecLocalSetProp(key)) {
                    localLobbyData[key] = val;
                    anyChanged = true;
                }
            }
            // Listeners fire only if at least one key came from another client.
            if (anyChanged && OnDataUpdated != null) {
                OnDataUpdated();
            }
        }

        public void OwnerChanged() {
            if (OnOwnerChanged != null)
                OnOwnerChanged();
        }

        public void GotChat(LobbyChat chat) {
            if (OnGotChat != null)
                OnGotChat(chat);
        }

        public void GetAllData(List<LobbyDataPair> result) {
            var room = GetRealRoom();
            if (room != null) {
                foreach (var p in localLobbyData) {
                    // Skips keys blanked by a clear (empty value) and per-user keys, which begin
                    // with "/u/".
                    if(!string.IsNullOrEmpty(p.Value) && p.Key.IndexOf("/u/") != 0) {
                        result.Add(new LobbyDataPair(p.Key, p.Value));
                    }
                }
            }
        }

        public string GetLobbyData(string key) {
            string val;
            var room = GetRealRoom();
            if (room != null && localLobbyData.TryGetValue(key, out val)) {
                return val;
            }
            // Returns an empty string both for a missing key and when the lobby is not active.
            return string.Empty;
        }
        
        public int GetMaxMembers() {
            var room = GetRealRoom();
            if (room != null) {
                return room.MaxPlayers;
            }
            // Returns -1 when the lobby is not active.
            return -1;
        }

        public void GetMembers(List<IUser> result) {
            var room = GetRealRoom();
            if (room != null) {
                foreach (var ply in room.Players.Values) {
                    // Inactive players are left out of the member list.
                    if (!ply.IsInactive)
                        result.Add(network.GetUserForId(ply.UserId));
                }
            }
        } 

        private void SendData() {
            // Outside the room nothing is sent, and the batch stays queued.
            if (propsToPush.Count > 0) {
                var room = GetRealRoom();
                if (room != null) {
                    room.SetCustomProperties(propsToPush);
                    propsToPush.Clear();
                }
            }
        }

        private Player GetPlayerForId(IUser user) {
            var room = GetRealRoom();
            if (room != null) {
                // A SlapnetPhotonUser already carries its player; other users are found by
                // scanning the room for their id.
                var spu = user as SlapnetPhotonUser;
                if (spu != null) {
                    return spu.Player;
                }
                var id = user.UserId;
                foreach (var ply in room.Players.Values) {
                    if (ply.UserId == id) {
                        return ply;
                    }
                }
            }
            return null;  
        }

        public string GetUserData(IUser user, string key) {
            var ply = GetPlayerForId(user);
            if (ply != null) {
                // For example, user "42" and key "ready" give "/u/42/ready".
                string pk = UserDataPrefix(user.UserId) + key;
                return GetLobbyData(pk);
            }
            return string.Empty;
        }

        public Job<NetworkResult> Leave() {
            // The lobby is unregistered and the signal stopped first. This client's user keys are
            // then blanked at once, so other members see them cleared before the room is left.
            network.LobbyClosed(this);
            updateSignal.Stop();
            if (localProps.Count > 0) {
                List<LobbyDataPair> toClear = new List<LobbyDataPair>(localProps.Count);
                foreach (var prop in localProps) {
                    toClear.Add(new LobbyDataPair(prop, string.Empty));
                }
                SetLobbyDataNow(toClear);
            }
            return rpcs.LeaveRoom().Then(() => {
                // After leaving, the job waits one more second before resolving with OK.
                return SlapNetMessagePump.Wait(1f, NetworkResult.OK);
            });
        }

        private void ClearUser(string uid) {
            var room = GetRealRoom();
            if (room != null) {
                var prefix = UserDataPrefix(uid);
                var toClear = new List<LobbyDataPair>();
                foreach (var entry in localLobbyData) {
                    var key = entry.Key;
                    // A key matches only if it starts with the prefix.
                    if (key.IndexOf(prefix) == 0) {
                        toClear.Add(new LobbyDataPair(key, string.Empty));
                    }
                }
                SetLobbyDataNow(toClear);
            }
        }

        public void SendChat(string message) {
        }

        public Job<NetworkResult> SetJoinable(bool joinable) {
            var room = GetRealRoom();
            if (room != null) {
                // IsOpen decides whether others can still join the room.
                room.IsOpen = joinable;
                return Job<NetworkResult>.Resolved(NetworkResult.OK);
            } else {
                return Job<NetworkResult>.Rejected(new Exception("Lobby not active"));
            }
        }

        private void SetLobbyDataNow(List<LobbyDataPair> data) {
            var room = GetRealRoom();
            if (room != null) {
                if (data.Count > 0) {
                    var hash = new PhotonHashtable();
                    foreach(var pair in data) {
                        hash[pair.key] = pair.value;
                        localLobbyData[pair.key] = pair.value;
                        // Each key is counted so that DataUpdated skips the echo of this write.
                        IncLocalSetProp(pair.key);
                    }
                    room.SetCustomProperties(hash);
                }
            }
        }

        public void SetLobbyData(List<LobbyDataPair> data) {
            var room = GetRealRoom();
            if (room != null) {
                if (data.Count > 0) {
                    foreach(var pair in data) {
                        // A key already waiting in the batch is not counted again, because
                        // repeated writes merge into one pushed value and one echo. For example,
                        // "a"=1 then "a"=2 before a flush gives a count of 1 and pushes 2.
                        if (!propsToPush.ContainsKey(pair.key)) {
                            IncLocalSetProp(pair.key);
                        }
                        propsToPush[pair.key] = pair.value;
                        localLobbyData[pair.key] = pair.value;
                    }
                    updateSignal.Set();
                }
            }
        }

        public Job<NetworkResult> SetMaxMembers(int newNumber) {
            var room = GetRealRoom();
            if (room != null) {
                // The cast to byte keeps only the low 8 bits, so 300 becomes 44; values should
                // stay within 0–255.
                room.MaxPlayers = (byte)newNumber;
                return Job<NetworkResult>.Resolved(NetworkResult.OK);
            } else {
                return Job<NetworkResult>.Rejected(new Exception("Lobby not active"));
            }
        }

        public Job<NetworkResult> SetPassword(string newPassword) {
            var room = GetRealRoom();
            return Job<NetworkResult>.Resolved(NetworkResult.OK);
        }

        public Job<NetworkResult> SetShared(bool shared) {
            var room = GetRealRoom();
            return Job<NetworkResult>.Resolved(NetworkResult.OK);
        }

        static string Str(object o) {
            if (o == null) return "(null)";
            return o.ToString();
        }

        static string UserDataPrefix(string id) {
            return "/u/" + id + "/";
        }

        public void SetUserData(List<LobbyDataPair> data) {
            var room = GetRealRoom();
            if (room != null) {
                if (data.Count > 0) {
                    // Keys are prefixed with the local user's id and remembered in localProps so
                    // Leave can blank them.
                    var prefix = UserDataPrefix(client.User.UserId);
                    var pushed = new List<LobbyDataPair>(data.Count);
                    foreach (var rawPair in data) {
                        var pair = rawPair;
                        pair.key = prefix + rawPair.key;
                        pushed.Add(pair);
                        localProps.Add(pair.key);
                    }
                    SetLobbyData(pushed);
                }
            }
        } 


        public Job<NetworkResult> SetVisible(bool visible) {
            var room = GetRealRoom();
            if (room != null) {
                // IsVisible decides whether the room shows up in room listings.
                room.IsVisible = visible;
                return Job<NetworkResult>.Resolved(NetworkResult.OK);
            } else {
                return Job<NetworkResult>.Rejected(new Exception("Lobby not active"));
            }
        }

    }
}
