/*
 * Implements the Steam-backed IClient, where lobby creation and joining go through Steamworks
 * matchmaking. Their asynchronous results come back through two static CallResult handlers, and
 * each handler passes the result to a single pending listener. StartLobby and JoinLobby first
 * register that listener, then issue the Steamworks call and bind its handle to the shared
 * CallResult; the listener then resolves or rejects the returned Job. Because the handlers and
 * listener slots are static, at most one creation and one join can be outstanding across all
 * instances. User stats are written straight to Steam, and peer connections are requested through
 * SteamNetworkMessagePump.
 */
using UnityEngine;
using System;
using System.Collections.Generic;


using Quatevik.Async;
using Steamworks;



namespace SlapNetwork.Impl.Steam
{
    public class SteamClientImpl : IClient
    {
        /// <summary>
        /// Shared by every instance; it is created once by Register and bound to each new
        /// CreateLobby call in StartLobby.
        /// </summary>
        static CallResult<LobbyCreated_t> LobbyCreatedCallback;
        /// <summary>
        /// Holds the single listener for the next lobby-created result; null means no creation is
        /// pending.
        /// </summary>
        static System.Action<LobbyCreated_t, bool> LobbyCreated;

        static CallResult<LobbyEnter_t> LobbyEnteredCallback;
        static System.Action<LobbyEnter_t, bool> LobbyEntered;

        /// <summary>
        /// Guards Register so that the two CallResults are created only once per process, even
        /// though every constructor calls Register.
        /// </summary>
        static bool IsSetup;

        SteamUserImpl steamUser;

        static void OnLobbyCreated(LobbyCreated_t pCallback, bool ioFailure)
        {
            // The slot is cleared before the listener runs, so the listener may start another
            // creation without tripping the in-flight check in WaitForLobbyCreation.
            System.Action<LobbyCreated_t, bool> lobbyCreated = LobbyCreated;
            LobbyCreated = null;
            if (lobbyCreated != null)
            {
                lobbyCreated(pCallback, ioFailure);
            }
            else
            {
                // A result that arrives with no listener is only logged and then dropped.
                Debug.LogWarning("Lobby created without listener");
            }
        }

        static void WaitForLobbyCreation(System.Action<LobbyCreated_t, bool> func)
        {
            // A second StartLobby before the first result arrives throws here, because there is
            // only one listener slot.
            if (LobbyCreated != null)
            {
                throw new Exception("Lobby creation already in flight, wait for it to finish");
            }
            LobbyCreated = func;
        }

        static void OnLobbyEntered(LobbyEnter_t pCallback, bool ioFailure)
        {
            System.Action<LobbyEnter_t, bool> lobbyEntered = LobbyEntered;
            LobbyEntered = null;
            if (lobbyEntered != null)
            {
                lobbyEntered(pCallback, ioFailure);
            }
            else
            {
                Debug.LogWarning("Lobby entered without listener");
            }
        }

        static void WaitForLobbyEnter(System.Action<LobbyEnter_t, bool> func)
        {
            if (LobbyEntered != null)
            {
                throw new Exception("Lobby joining already in flight, wait for it to finish");
            }
            LobbyEntered = func;
        }


        static void Register()
        {
            if (!IsSetup)
            {
                IsSetup = true;
                LobbyCreatedCallback = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
                LobbyEnteredCallback = CallResult<LobbyEnter_t>.Create(OnLobbyEntered);
            }
        }

        public SteamClientImpl()
        {
            Register();
            steamUser = UserLookup.GetUser(Steamworks.SteamUser.GetSteamID());
            User = steamUser;
        }

        public ConnectionStatus ConnectionStatus
        {
            get
            {
                // Reports Connected whenever the Steam client process is running; no session or
                // network state is checked.
                if (!SteamAPI.IsSteamRunning())
                {
                    return ConnectionStatus.Disconnected;
                }
                return ConnectionStatus.Connected;
            }
        }
        public bool CurrentRegion(out RegionData reg)
        {
            reg = default(RegionData);
            return false;
        }

        public IUser User { get; private set; }

        public void Disconnect()
        {
            
        }

        public Job<NetworkResult> Delete()
        {
            return Job<NetworkResult>.Rejected(new Exception("Deleting Steam users not allwed"));
        }

        public Job<UserData> GetUserData(UserDataRequest request)
        {
            return steamUser.GetUserData(request);
        }

        public static void PushDataToSteam(UserData data)
        {
            // Null int or float lists are skipped, and every stat set here is sent in the single
            // StoreStats call at the end.
            if (data.intData != null)
            {
                foreach(var item in data.intData)
                {
                    SteamUserStats.SetStat(item.key, item.value);
                }
            }
            if (data.floatData != null)
            {
                foreach(var item in data.floatData)
                {
                    SteamUserStats.SetStat(item.key, item.value);
                }
            }
            SteamUserStats.StoreStats();
        }

        public Job<NetworkResult> SetUserData(UserData data)
        {
            PushDataToSteam(data);
            // Resolves OK without reading the return values of SetStat or StoreStats.
            return Job<NetworkResult>.Resolved(NetworkResult.OK);
        }

        public Job<ILobby> StartLobby(LobbyStartParams args)
        {
            return new Job<ILobby>((resolve, reject)=> {
                // The listener is registered before CreateLobby is issued, so the handler finds it
                // when the CallResult fires.
                WaitForLobbyCreation((pCallback, ioFailure) => {
                    // An IO failure rejects even if m_eResult says OK; otherwise only k_EResultOK
                    // resolves, and any other result rejects with its name.
                    if (ioFailure)
                    {
                        reject(new Exception("IO Failure when creating lobby; " + pCallback.m_eResult.ToString()));
                        return;
                    }
                    if (pCallback.m_eResult == EResult.k_EResultOK)
                    {
                        resolve(new SteamLobbyImpl((CSteamID)pCallback.m_ulSteamIDLobby, steamUser));
                        return;
                    }
                    reject(new Exception("Error creating lobby: " + pCallback.m_eResult.ToString()));
                });
                // The lobby is always public, and maxMembers is cast to int for the Steamworks
                // call.
                var call = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, (int)args.maxMembers);
                LobbyCreatedCallback.Set(call);
            });
        }
        
        static CSteamID IdForLobbyId(ILobbyId id)
        {
            // Throws InvalidCastException for any ILobbyId that is not a SteamLobbyId.
            return ((SteamLobbyId)id).SteamId;
        }

        public Job<ILobby> JoinLobby(ILobbyId id, LobbyJoinParams args)
        {
            return new Job<ILobby>((resolve, reject) => {
                // The id is converted before the listener is registered, so a wrong id type fails
                // without occupying the join slot.
                var steamId = IdForLobbyId(id);
                WaitForLobbyEnter((pCallback, ioFailure) => {
                    // The response is read before the IO-failure check so that it can appear in
                    // either rejection message.
                    var response = ((EChatRoomEnterResponse)pCallback.m_EChatRoomEnterResponse);
                    if (ioFailure)
                    {
                        reject(new Exception("IO Failure when joining lobby: " + response.ToString()));
                        return;
                    }
                    if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                    {
                        resolve(new SteamLobbyImpl(steamId, steamUser));
                        return;
                    }
                    reject(new Exception("Error joining lobby: " + response.ToString()));
                });
                var call = SteamMatchmaking.JoinLobby(steamId);
                LobbyEnteredCallback.Set(call);
            });
        }

        public Job<List<LobbyListResult>> ListLobbies(ILobbySearchParams args)
        {
            throw new NotSupportedException();
        }

        public ILobbySearchParams CreateLobbySearchParams()
        {
            return new SlapLobbySearchParams();
        }

        public Job<IPeerConnection> RequestConnection(IUser toUser)
        {
            // The target must be a SteamUserImpl; the pump's connection is wrapped in a
            // SteamPeerConnectionImpl once it resolves.
            var ru = (SteamUserImpl)toUser;
            return SteamNetworkMessagePump.Instance.RequestPeerConn(ru.SteamId)
                .Then(pc => {
                    return (IPeerConnection)new SteamPeerConnectionImpl(ru, ru.SteamId, pc);
                });
        }

        public void SendTestMessage(string msg)
        {
            Debug.Log("SteamClientImpl.SendTestMessage: " + msg);
        }
    }

}
