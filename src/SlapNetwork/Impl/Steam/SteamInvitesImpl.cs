/*
 * Holds two Steam invite handlers. SteamLidgrenInvitesImpl carries an invite through a private
 * Steam lobby made per real lobby. ActivateInviteMenu writes the real lobby id, inviter id,
 * username and region into that lobby's metadata and opens the overlay invite dialog. The invited
 * side joins that Steam lobby, polls until the metadata appears, maps it to real lobby and user
 * objects through INetwork, and then leaves. SteamInvitesImpl instead uses the Steam lobby itself
 * as the game's lobby and builds InvitationData straight from the Steam callbacks. Both take the
 * value after +connect_lobby on the command line as the startup invite.
 */
using Quatevik.Async;
using Steamworks;
using System;
using System.Collections.Generic;
using SlapNetwork;
using UnityEngine;

namespace SlapNetwork.Impl.Steam
{
    public class SteamLidgrenInvitesImpl : IInvites
    {
        INetwork network;

        Callback<LobbyInvite_t> lobbyInvite;
        Callback<GameLobbyJoinRequested_t> joinInvite;

        CallResult<LobbyCreated_t> lobbyCreatedCallback;
        /// <summary>
        /// Single listener slot for the next lobby-created result; unlike in SteamClientImpl, these
        /// slots belong to the instance.
        /// </summary>
        System.Action<LobbyCreated_t, bool> lobbyCreated;

        CallResult<LobbyEnter_t> lobbyEnteredCallback;
        System.Action<LobbyEnter_t, bool> lobbyEntered;

        public SteamLidgrenInvitesImpl(INetwork network)
        {
            this.network = network;

            lobbyInvite = Callback<LobbyInvite_t>.Create(OnLobbyInvite);
            joinInvite = Callback<GameLobbyJoinRequested_t>.Create(OnJoinLobbyInvite);
            lobbyCreatedCallback = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
            lobbyEnteredCallback = CallResult<LobbyEnter_t>.Create(OnLobbyEntered);

            string[] args = System.Environment.GetCommandLineArgs();
            // A later +connect_lobby overrides an earlier one, and a trailing flag with no value
            // after it is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "+connect_lobby" && i + 1 < args.Length)
                {
                    startupInvite = args[i + 1];
                    HasStartupInvite = true;
                }
            }
        }

        void OnLobbyCreated(LobbyCreated_t pCallback, bool ioFailure)
        {
            System.Action<LobbyCreated_t, bool> lobbyCreated = this.lobbyCreated;
            // The slot is cleared before the listener is invoked, so the listener can start
            // another creation.
            this.lobbyCreated = null;
            if (lobbyCreated != null)
            {
                lobbyCreated(pCallback, ioFailure);
            }
            else
            {
                Debug.LogWarning("Lobby created without listener");
            }
        }

        void WaitForLobbyCreation(System.Action<LobbyCreated_t, bool> func)
        {
            // Overwrites any pending listener; every invite lobby is private and capped at 32
            // members.
            lobbyCreated = func;
            var res = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePrivate, 32);
            lobbyCreatedCallback.Set(res);
        }

        void OnLobbyEntered(LobbyEnter_t pCallback, bool ioFailure)
        {
            var lobbyEntered = this.lobbyEntered;
            this.lobbyEntered = null;
            if (lobbyEntered != null)
            {
                lobbyEntered(pCallback, ioFailure);
            }
            else
            {
                Debug.LogWarning("Lobby entered without listener");
            }
        }

        void WaitForLobbyEnter(CSteamID lobby, System.Action<LobbyEnter_t, bool> func)
        {
            // Only one join may be pending per instance; a second call throws before JoinLobby is
            // issued.
            if (lobbyEntered != null)
            {
                throw new Exception("Lobby joining already in flight, wait for it to finish");
            }
            lobbyEntered = func;
            var res = SteamMatchmaking.JoinLobby(lobby);
            lobbyEnteredCallback.Set(res);
        }

        /// <summary>
        /// Links a real lobby to the Steam invite lobby made for it; steamLobby stays Nil until
        /// creation succeeds, and job settles with the outcome.
        /// </summary>
        class PendingLobby
        {
            public ILobby realLobby;
            public CSteamID steamLobby;
            public JobTag<PendingLobby> job;

            public PendingLobby(ILobby lobby)
            {
                this.realLobby = lobby;
                this.steamLobby = CSteamID.Nil;
                this.job = new JobTag<PendingLobby>();
            }
        }

        /// <summary>
        /// Keyed by the real lobby; ActivateInviteMenu removes an entry once that lobby stops being
        /// Active.
        /// </summary>
        Dictionary<ILobby, PendingLobby> lobbyLookup = new Dictionary<ILobby, PendingLobby>();

        Job<PendingLobby> GetSteamLobby(ILobby lobby)
        {
            PendingLobby res;
            // Repeat calls for the same lobby, including calls made while creation is still
            // pending, get the same Job, so only one Steam lobby is created per real lobby.
            if (lobbyLookup.TryGetValue(lobby, out res))
            {
                return res.job.Job;
            }
            res = new PendingLobby(lobby);
            this.lobbyLookup[lobby] = res;

            // The bool passed in is the IO-failure flag from OnLobbyCreated and is not read; only
            // m_eResult decides. On rejection the entry stays in lobbyLookup, so later calls get
            // the same rejected Job.
            WaitForLobbyCreation((lobbyData, success)=> {
                if (lobbyData.m_eResult == EResult.k_EResultOK)
                {
                    res.steamLobby = new CSteamID(lobbyData.m_ulSteamIDLobby);
                    res.job.Resolve(res);
                }
                else {
                    res.job.Reject(new Exception("Lobby creation failure: " + lobbyData.m_eResult.ToString()));
                }
            });
            return res.job.Job;
        }

        Job<CSteamID> JoinLobby(CSteamID lobby)
        {
            return new Job<CSteamID>((resolve, reject)=> {
                WaitForLobbyEnter(lobby, (data, fail) => {
                    // Only the enter response decides the outcome; the IO-failure flag is not
                    // read.
                    var res = (EChatRoomEnterResponse)data.m_EChatRoomEnterResponse;
                    if (res == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                    {
                        resolve(lobby);
                    }
                    else {
                        reject(new Exception("Lobby enter failure: " + res.ToString()));
                    }
                });
            });
        }



        public bool InvitesSupported => true;


        public event Action<InvitationData> OnInvite;
        public event Action<InvitationData> OnJoinRequest;

        public void ActivateInviteMenu(IUser user, ILobby lobby, string region)
        {
            UnityEngine.Debug.Log("activate steam invites " + lobby.LobbyId);

            // Creates or reuses the invite lobby, then waits for the inviter's username, because
            // the metadata can only be written once both are known.
            GetSteamLobby(lobby)
                .Then((pd)=> {
                    return user.GetUsername()
                        .Then(username => {
                            UnityEngine.Debug.Log("got lobby, " + pd.steamLobby.ToString());

                            // GetLobbyData on the invited side reads these same keys and needs
                            // lobbyId and inviter to be non-empty; a null region is stored as an
                            // empty string.
                            SteamMatchmaking.SetLobbyData(pd.steamLobby, LobbyDataKey, pd.realLobby.LobbyId.Id);
                            SteamMatchmaking.SetLobbyData(pd.steamLobby, LobbyInviterKey, user.UserId);
                            SteamMatchmaking.SetLobbyData(pd.steamLobby, LobbyUsernameKey, username);
                            SteamMatchmaking.SetLobbyData(pd.steamLobby, LobbyRegionKey, region ?? String.Empty);

                            var mp = SlapNetMessagePump.Instance;

                            // The invite lobby is left once the real lobby is no longer active,
                            // so late invites stop resolving.
                            mp.WaitUntil(()=> {
                                return lobby.Status != LobbyStatus.Active;
                            })
                                .Then(()=> {
                                    SteamMatchmaking.LeaveLobby(pd.steamLobby);
                                    PendingLobby cached;
                                    // The entry is removed only if it still maps to this pd, so
                                    // this waiter never drops an entry that now points to another
                                    // PendingLobby.
                                    if (lobbyLookup.TryGetValue(lobby, out cached) && cached == pd)
                                    {
                                        lobbyLookup.Remove(lobby);
                                    }
                                    Debug.Log("Leaving invite lobby");
                                });


                            // small timer for invite icon to appear
                            return mp.WaitForTime(0.25f, pd)
                                .Then(data => {
                                    Debug.Log("activating overlay");
                                    // The overlay is opened on the Steam invite lobby, so invitees
                                    // receive that lobby's id rather than the real lobby's.
                                    SteamFriends.ActivateGameOverlayInviteDialog(data.steamLobby);
                                    return pd;
                                });
                        });
                })
                .Catch(err => {
                    // A failure in creation, the username lookup or the later steps ends here and
                    // is only logged, since the method returns nothing.
                    Debug.LogError("Error getting steam lobby " + err.Message);
                });
        }


        const string LobbyDataKey = "slapnet_lobby";
        const string LobbyInviterKey = "slapnet_inviter";
        const string LobbyUsernameKey = "slapnet_username";
        const string LobbyRegionKey = "slapnet_region";



        public bool HasStartupInvite { get; private set; }

        public Job<bool> HasStartupInviteJob()
        {
            // Resolves false without looking at the command line; HasStartupInvite holds what the
            // constructor parsed.
            return Job<bool>.Resolved(false);
        }

        string startupInvite;


        public Job<InvitationData> GetStartupInvite()
        {
            if (!HasStartupInvite)
            {
                return Job<InvitationData>.Rejected(new Exception("No startup invite data"));
            }

            ulong steamID;
            // Reads the argument as a decimal 64-bit Steam lobby id.
            ulong.TryParse(startupInvite, out steamID);
            var steamLobby = new CSteamID(steamID);

            // The startup invite follows the same join, poll and leave path as a join request.
            return TryGetInvitation(steamLobby);
        }



        void OnLobbyInvite(LobbyInvite_t pCallback)
        {
            UnityEngine.Debug.Log("OnLobbyInvite");
            // Invites that belong to other Steam apps are ignored.
            if ((AppId_t)pCallback.m_ulGameID != SteamNetworkImpl.AppId)
            {
                return;
            }
        }

        bool GetLobbyData(CSteamID lobby, out string lobbyId, out string inviter, out string username, out string region)
        {
            lobbyId = SteamMatchmaking.GetLobbyData(lobby, LobbyDataKey);
            inviter = SteamMatchmaking.GetLobbyData(lobby, LobbyInviterKey);
            username = SteamMatchmaking.GetLobbyData(lobby, LobbyUsernameKey);
            region = SteamMatchmaking.GetLobbyData(lobby, LobbyRegionKey);
            // The lobby counts as ready only when lobbyId and inviter are both non-empty; username
            // and region may be empty.
            return !string.IsNullOrEmpty(lobbyId) && !string.IsNullOrEmpty(inviter);
        }


        Job WaitForLobbyData(CSteamID lobby)
        {
            var mp = SlapNetMessagePump.Instance;
            // Polls GetLobbyData through the message pump until the metadata of the joined lobby
            // has arrived.
            return mp.WaitUntil(() => {
                return GetLobbyData(lobby, out var a, out var b, out var c, out var d);
            });
        }

        private Job<InvitationData> TryGetInvitation(CSteamID steamLobby)
        {
            // The order matters: the Steam lobby must be joined before its metadata can be read.
            // The invite lobby is left once the data is copied, or when any step fails.
            var job = JoinLobby(steamLobby)
                .Then(WaitForLobbyData)
                .Then(()=> {
                    string lobbyid, inviter, username, region;
                    GetLobbyData(steamLobby, out lobbyid, out inviter, out username, out region);
                    // The string ids are mapped back to real lobby and user objects through
                    // INetwork.
                    var lobby = network.GetLobbyForId(lobbyid);
                    var user = network.GetUserForId(inviter);
                    Debug.Log("Got join request from " + user + " to " + lobby + "; leaving invite lobby");
                    SteamMatchmaking.LeaveLobby(steamLobby);
                    return new InvitationData(user, lobby, username, region);
                });
            // This Catch only logs and leaves the lobby; the original chain is returned, not the
            // Catch result.
            job.Catch(err => {
                Debug.LogError("Error joining invite lobby: " + err.Message);
                SteamMatchmaking.LeaveLobby(steamLobby);
            });
            return job;
        }

        void OnJoinLobbyInvite(GameLobbyJoinRequested_t pCallback)
        {
            // The join is started only if someone is listening. The listener is checked again when
            // the join finishes, because subscribers may leave while the join and poll run.
            if (OnJoinRequest != null)
            {
                TryGetInvitation(pCallback.m_steamIDLobby)
                    .Then(d => {
                        if (OnJoinRequest != null)
                        {
                            OnJoinRequest(d);
                        }
                        else {
                            Debug.LogWarning("Someone changed their mind about wanting our invitation");
                        }
                        return null;
                    });
                
            }
        }
        
    }

    /// <summary>
    /// Works only with lobbies whose id is a SteamLobbyId: the Steam lobby sent in an invite is the
    /// game's lobby itself, so no metadata lobby is used.
    /// </summary>
    public class SteamInvitesImpl : IInvites
    {
        Callback<LobbyInvite_t> m_LobbyInvite;
        Callback<GameLobbyJoinRequested_t> m_JoinInvite;

        public SteamInvitesImpl()
        {
            m_LobbyInvite = Callback<LobbyInvite_t>.Create(OnLobbyInvite);
            m_JoinInvite = Callback<GameLobbyJoinRequested_t>.Create(OnJoinLobbyInvite);

            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "+connect_lobby" && i + 1 < args.Length)
                {
                    startupInvite = args[i + 1];
                    HasStartupInvite = true;
                }
            }
        }


        public bool InvitesSupported => true;


        public event Action<InvitationData> OnInvite;
        public event Action<InvitationData> OnJoinRequest;


        public void ActivateInviteMenu(IUser user, ILobby lobby, string region)
        {
            // Requires the lobby's id to be a SteamLobbyId; the cast throws otherwise.
            SteamFriends.ActivateGameOverlayInviteDialog(((SteamLobbyId)lobby.LobbyId).SteamId);
        }



        public bool HasStartupInvite { get; private set; }

        public Job<bool> HasStartupInviteJob()
        {
            return Job<bool>.Resolved(false);
        }

        string startupInvite;
        

        public Job<InvitationData> GetStartupInvite()
        {
            if (!HasStartupInvite)
            {
                return Job<InvitationData>.Rejected(new Exception("No startup invite data"));
            }

            ulong steamID;
            ulong.TryParse(startupInvite, out steamID);
            // SteamLobbyId.Get returns the cached id object for this Steam id, creating it if
            // needed.
            var lobby = SteamLobbyId.Get(new CSteamID(steamID));

            // Only the lobby is known at startup; user, name and region are passed as null.
            return Job<InvitationData>.Resolved(new InvitationData(null, lobby, null, null));
        }

        void OnLobbyInvite(LobbyInvite_t pCallback)
        {
            if ((AppId_t)pCallback.m_ulGameID != SteamNetworkImpl.AppId)
            {
                return;
            }

            // Events that have no subscribers are dropped.
            if (OnInvite != null)
            {
                var lobby = SteamLobbyId.Get(new CSteamID(pCallback.m_ulSteamIDLobby));
                var inviterId = new CSteamID(pCallback.m_ulSteamIDUser);
                var inviter = UserLookup.GetUser(inviterId);
                var inviterName = SteamFriends.GetFriendPersonaName(inviterId);
                // The region is passed as null.
                OnInvite(new InvitationData(inviter, lobby, inviterName, null));
            }
        }

        void OnJoinLobbyInvite(GameLobbyJoinRequested_t pCallback)
        {

            if (OnJoinRequest != null)
            {
                var lobby = SteamLobbyId.Get(pCallback.m_steamIDLobby);
                var inviter = UserLookup.GetUser(pCallback.m_steamIDFriend);
                var inviterName = SteamFriends.GetFriendPersonaName(pCallback.m_steamIDFriend);
                // Same shape as OnInvite, but the inviter comes from m_steamIDFriend.
                OnJoinRequest(new InvitationData(inviter, lobby, inviterName, null));
            }
        }
    }
}
