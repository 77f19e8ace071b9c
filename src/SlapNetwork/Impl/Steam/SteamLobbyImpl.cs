/*
 * Wraps one Steam matchmaking lobby behind ILobby, sending every read and write straight to
 * SteamMatchmaking for the stored lobby id. The Steam lobby callbacks are subscribed once,
 * statically, when the first instance is built. Each callback is routed by lobby id through a
 * shared static list of live instances to that instance's events. Leave marks the instance closed
 * and nulls its slot in that list, and the next routed callback compacts the nulls away.
 * Owner-only setters compare the local user with the current owner on every call and resolve at
 * once, without waiting on Steam.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Quatevik.Async;
using Steamworks;
using UnityEngine;

namespace SlapNetwork.Impl.Steam
{
    public class SteamLobbyImpl : ILobby
    {
        /// <summary>
        /// These handles live in static fields for the whole process and are created together, only
        /// on the first RegisterLobby call.
        /// </summary>
        private static Callback<LobbyChatMsg_t> ChatMsgCallback;
        private static Callback<LobbyDataUpdate_t> DataUpdateCallback;
        private static Callback<LobbyChatUpdate_t> ChatUpdateCallback;

        /// <summary>
        /// Registry that callback routing scans. It stays null until the first lobby registers, and
        /// it can hold null slots left by UnregisterLobby until the next ForSpecificLobby pass
        /// removes them.
        /// </summary>
        private static List<SteamLobbyImpl> ActiveLobbies;
        /// <summary>
        /// One receive buffer shared by all chat callbacks. Each read passes its full length as the
        /// cap, so a single entry read never exceeds 4096 bytes.
        /// </summary>
        private static byte[] ChatBuffer = new byte[4096];

        private CSteamID lobbyId;
        private SteamUserImpl me;
        /// <summary>
        /// Set only by Leave and never cleared. It drives Status and makes repeat Leave calls do
        /// nothing.
        /// </summary>
        private bool hasLeft;

        /// <summary>
        /// Reads the referenced chat entry into the shared buffer. Only plain chat-message entries
        /// are decoded and delivered; other entry types are read but dropped.
        /// </summary>
        private static void OnLobbyChatMsg(LobbyChatMsg_t pCallback)
        {
            CSteamID user;
            EChatEntryType type;
            CSteamID lobbySteamId = new CSteamID(pCallback.m_ulSteamIDLobby);

            int len = SteamMatchmaking.GetLobbyChatEntry(
                lobbySteamId, (int)pCallback.m_iChatID, out user,
                ChatBuffer, ChatBuffer.Length, out type);
            
            if (type == EChatEntryType.k_EChatEntryTypeChatMsg)
            {
                // len, returned by the Steam read, bounds the decode, so leftover bytes from an
                // earlier, longer message in the shared buffer are not included.
                string text = Encoding.UTF8.GetString(ChatBuffer, 0, len);
                var chat = new LobbyChat(UserLookup.GetUser(user), text);
                ForSpecificLobby(lobbySteamId, (l) => l.SendChat(chat));
            }
        }

        private static void OnLobbyDataUpdate(LobbyDataUpdate_t pCallback)
        {
            ForSpecificLobby(new CSteamID(pCallback.m_ulSteamIDLobby), (l) => l.SendDataUpdate());
        }

        private static void OnLobbyChatUpdate(LobbyChatUpdate_t pCallback)
        {
            ForSpecificLobby(new CSteamID(pCallback.m_ulSteamIDLobby), (l) => l.SendMemberUpdate());
        }

        /// <summary>
        /// Calls func on each registered instance whose id matches and compacts the list in the
        /// same pass: survivors are copied down to writeIndex, nulls are skipped, and the tail is
        /// trimmed afterwards. Example: [A, null, B] where B matches and stays registered; A is
        /// written to slot 0, the null is skipped, B is written to slot 1, and one trailing slot is
        /// removed, leaving [A, B].
        /// </summary>
        private static void ForSpecificLobby(CSteamID lobby, Action<SteamLobbyImpl> func)
        {
            // cut out dead lobbies while we're at it
            int writeIndex = 0;
            // Captured once, so entries appended during func are not visited in this pass. The
            // final trim removes only the range below this original count, so those appended
            // entries survive it.
            int totalCount = ActiveLobbies.Count;
            for (int readIndex = 0; readIndex < totalCount; ++readIndex)
            {
                var l = ActiveLobbies[readIndex];

                // skip null lobbies
                if (l == null)
                {
                    continue;
                }

                if (l.lobbyId == lobby)
                {
                    func(l);

                    // not dead?
                    if (ActiveLobbies[readIndex] != null)
                    {
                        ActiveLobbies[writeIndex++] = l;
                    }
                }
                else
                {
                    ActiveLobbies[writeIndex++] = l;
                }
            }

            // cut out all our nulls from the back
            if (writeIndex != totalCount)
            {
                ActiveLobbies.RemoveRange(writeIndex, totalCount - writeIndex);
            }
        }

        /// <summary>
        /// Allocates the registry and subscribes the three lobby callbacks lazily, so nothing is
        /// subscribed until some lobby object exists.
        /// </summary>
        private static void RegisterLobby(SteamLobbyImpl lobby)
        {
            if (ActiveLobbies == null)
            {
                ActiveLobbies = new List<SteamLobbyImpl>();
                ChatMsgCallback = Callback<LobbyChatMsg_t>.Create(OnLobbyChatMsg);
                DataUpdateCallback = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdate);
                ChatUpdateCallback = Callback<LobbyChatUpdate_t>.Create(OnLobbyChatUpdate);
            }
            ActiveLobbies.Add(lobby);
        }

        /// <summary>
        /// A lobby that is not in the list is ignored. Nulling the slot, rather than removing it,
        /// keeps indices stable if this runs from inside a ForSpecificLobby loop.
        /// </summary>
        private static void UnregisterLobby(SteamLobbyImpl lobby)
        {
            int idx = ActiveLobbies.IndexOf(lobby);
            if (idx != -1)
            {
                // clear the lobby, rather than default -- get the array cut later
                ActiveLobbies[idx] = null;
            }
        }

        public SteamLobbyImpl(CSteamID lobbyId, SteamUserImpl me)
        {
            this.lobbyId = lobbyId;
            LobbyId = new SteamLobbyId(lobbyId, -1);
            this.me = me;
            // Registering in the constructor means every instance receives routed callbacks from
            // construction until Leave.
            RegisterLobby(this);
        }

        /// <summary>
        /// The 64-bit Steam id is cast to int, which keeps only its low 32 bits.
        /// </summary>
        public int Id { get { return (int)lobbyId.m_SteamID; } }
        public ILobbyId LobbyId { get; private set; }
        /// <summary>
        /// Queried from Steam on every access; not cached.
        /// </summary>
        public IUser Owner { get { return UserLookup.GetUser(SteamMatchmaking.GetLobbyOwner(lobbyId)); } }

        public LobbyStatus Status
        {
            // Reflects only whether this instance has called Leave; Steam is not asked.
            get { return hasLeft ? LobbyStatus.Closed : LobbyStatus.Active; }
        }

        public event Action OnDataUpdated;
        public event Action OnMembersUpdated;
        public event Action OnOwnerChanged;
        public event Action<LobbyChat> OnGotChat;

        /// <summary>
        /// The three private Send helpers are reached only from the static callbacks through
        /// ForSpecificLobby, so outside code cannot raise these events.
        /// </summary>
        private void SendChat(LobbyChat chat)
        {
            if(OnGotChat != null)
            {
                OnGotChat(chat);
            }
        }

        private void SendDataUpdate()
        {
            if(OnDataUpdated != null)
            {
                OnDataUpdated();
            }
        }
        
        private void SendMemberUpdate()
        {
            if(OnMembersUpdated != null)
            {
                OnMembersUpdated();
            }
        }

        public string GetLobbyData(string key)
        {
            return SteamMatchmaking.GetLobbyData(lobbyId, key);
        }

        /// <summary>
        /// Appends one pair per data entry that Steam returns, with a 1024 cap on key and value
        /// length. Failed lookups are skipped. The list is not cleared first, so results add to
        /// whatever the caller passed in.
        /// </summary>
        public void GetAllData(List<LobbyDataPair> result)
        {
            int dataCount = SteamMatchmaking.GetLobbyDataCount(lobbyId);
            string key;
            string value;

            for (int i = 0; i < dataCount; ++i)
            {
                if (SteamMatchmaking.GetLobbyDataByIndex(lobbyId, i, out key, 1024, out value, 1024))
                {
                    key = key.ToLower();
                    result.Add(new LobbyDataPair(key, value));
                }
            }
        }

        /// <summary>
        /// Appends members in Steam's index order, each resolved through UserLookup. The list is
        /// not cleared first.
        /// </summary>
        public void GetMembers(List<IUser> result)
        {
            int num = SteamMatchmaking.GetNumLobbyMembers(lobbyId);
            for (int i = 0; i < num; ++i)
            {
                CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobbyId, i);
                result.Add(UserLookup.GetUser(member));
            }
        }

        /// <summary>
        /// The user must be a SteamUserImpl; any other IUser makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public string GetUserData(IUser user, string key)
        {
            return SteamMatchmaking.GetLobbyMemberData(lobbyId, ((SteamUserImpl)user).SteamId, key);
        }

        /// <summary>
        /// Only the first call unregisters and leaves the Steam lobby. Every call resolves OK at
        /// once, without waiting for Steam to confirm.
        /// </summary>
        public Job<NetworkResult> Leave()
        {
            if (!hasLeft)
            {
                hasLeft = true;
                UnregisterLobby(this);
                SteamMatchmaking.LeaveLobby(lobbyId);
            }
            
            return Job<NetworkResult>.Resolved(NetworkResult.OK);
        }

        public void SendChat(string message)
        {
            byte[] msgBuffer = Encoding.UTF8.GetBytes(message);
            SteamMatchmaking.SendLobbyChatMsg(lobbyId, msgBuffer, msgBuffer.Length);
        }

        /// <summary>
        /// Pairs are written in list order, and the return values of the Steam calls are not
        /// checked.
        /// </summary>
        public void SetLobbyData(List<LobbyDataPair> data)
        {
            foreach(var pair in data)
            {
                SteamMatchmaking.SetLobbyData(lobbyId, pair.key, pair.value);
            }
        }
        
        /// <summary>
        /// Checked against the current owner each time, so a change of owner takes effect on the
        /// next call.
        /// </summary>
        private bool IsOwner()
        {
            return me.SteamId == SteamMatchmaking.GetLobbyOwner(lobbyId);
        }

        public Job<NetworkResult> SetMaxMembers(int newNumber)
        {
            if(IsOwner())
            {
                SteamMatchmaking.SetLobbyMemberLimit(lobbyId, newNumber);
                return Job<NetworkResult>.Resolved(NetworkResult.OK);
            }
            else
            {
                return Job<NetworkResult>.Resolved(new NetworkResult(false, ResponseCode.NotAllowed, "not owner"));
            }
        }

        public int GetMaxMembers()
        {
            return SteamMatchmaking.GetLobbyMemberLimit(lobbyId);
        }

        /// <summary>
        /// The password is stored as the lobby data entry "__password". A caller who is not the
        /// owner gets a resolved NotAllowed result instead of a write.
        /// </summary>
        public Job<NetworkResult> SetPassword(string newPassword)
        {
            if(IsOwner())
            {
                SteamMatchmaking.SetLobbyData(lobbyId, "__password", newPassword);
                return Job<NetworkResult>.Resolved(NetworkResult.OK);
            }
            else
            {
                return Job<NetworkResult>.Resolved(new NetworkResult(false, ResponseCode.NotAllowed, "not owner"));
            }
        }

        /// <summary>
        /// Writes the local user's member data in this lobby; unlike GetUserData, it takes no user
        /// to target.
        /// </summary>
        public void SetUserData(List<LobbyDataPair> data)
        {
            foreach(var pair in data)
            {
                SteamMatchmaking.SetLobbyMemberData(lobbyId, pair.key, pair.value);
            }
        }

        public Job<NetworkResult> SetJoinable(bool joinable)
        {
            SteamMatchmaking.SetLobbyJoinable(lobbyId, joinable);
            return Job<NetworkResult>.Resolved(NetworkResult.OK);
        }

        /// <summary>
        /// true maps to a public lobby and false to an invisible one; no other lobby type is
        /// reachable from here.
        /// </summary>
        public Job<NetworkResult> SetVisible(bool visible)
        {
            SteamMatchmaking.SetLobbyType(lobbyId, visible ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypeInvisible);
            return Job<NetworkResult>.Resolved(NetworkResult.OK);
        }

        public Job<NetworkResult> SetShared(bool shared)
        {
            return Job<NetworkResult>.Resolved(NetworkResult.OK);
        }
    }
}
