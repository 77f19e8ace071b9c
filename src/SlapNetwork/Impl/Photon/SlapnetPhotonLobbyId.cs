/*
 * Identifies Photon rooms by name and builds LobbyExtData for them. SlapnetLobbyIdLookup keeps a
 * single id object per room name for the life of the process. This lets ListLobbies attach the
 * latest RoomInfo to that object, which a later RequestFullData call reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Quatevik.Async;

namespace SlapNetwork.Impl.Photon {
    /// <summary>
    /// A Photon room by name. Its full data comes from the room itself while it is the current room,
    /// else from the last lobby listing of it, which counts its members (unknown, null) and names no owner.
    /// </summary>
    public class SlapnetPhotonLobbyId : ILobbyId {
        private Network network;

        public SlapnetPhotonLobbyId(string id, Network network) {
            Id = id;
            this.network = network;
        }

        public string Id { get; private set; }

        public RoomInfo Listing { get; set; }

        public Job<LobbyExtData> RequestFullData() {
            var data = new LobbyExtData();
            data.members = new List<IUser>();
            data.lobbyData = new List<LobbyDataPair>();
            var room = PhotonNetwork.CurrentRoom;
            // The live room is preferred when its name matches, because only it can list players
            // by identity and name an owner.
            RoomInfo info = room != null && room.Name == Id ? room : Listing;
            if (info == null) {
                return Job<LobbyExtData>.Rejected(new Exception("Lobby " + Id + " is not listed"));
            }
            if (info == room) {
                var owner = room.GetPlayer(room.masterClientId);
                data.owner = owner == null ? null : network.GetUserForId(owner.UserId);
                foreach (var ply in room.Players.Values) {
                    data.members.Add(network.GetUserForId(ply.UserId));
                }
            } else {
                // Adds PlayerCount null entries, so members.Count still gives the number of
                // players in the room.
                data.members.AddRange(new IUser[info.PlayerCount]);
            }
            data.maxMembers = info.MaxPlayers;
            foreach (DictionaryEntry entry in info.CustomProperties) {
                var key = entry.Key.ToString();
                var value = entry.Value.ToString();
                // IndexOf returning 0 means the key starts with "/u/"; such keys are skipped, as
                // are empty values.
                if (value.Length > 0 && key.IndexOf("/u/") != 0) {
                    data.lobbyData.Add(new LobbyDataPair(key, value));
                }
            }
            return Job<LobbyExtData>.Resolved(data);
        }
    }

    public static class SlapnetLobbyIdLookup {
        /// <summary>
        /// Never cleared, so every room name ever seen keeps its entry.
        /// </summary>
        private static Dictionary<string, SlapnetPhotonLobbyId> ids = new Dictionary<string, SlapnetPhotonLobbyId>();

        public static SlapnetPhotonLobbyId Get(string id, Network network) {
            SlapnetPhotonLobbyId lobbyId;
            if (!ids.TryGetValue(id, out lobbyId)) {
                // Only the first call for a name stores its Network; later calls get that same
                // object whatever Network they pass.
                ids[id] = lobbyId = new SlapnetPhotonLobbyId(id, network);
            }
            return lobbyId;
        }
    }
}
