/*
 * Wraps another IClient and forwards every call to it, with two additions. Peer connections are
 * first tried over Steam P2P when the target's full user id starts with a steam: prefix, and the
 * wrapped client is used only when that path is marked as not available. User stats are pushed to
 * Steam before they are saved through the wrapped client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Quatevik.Async;
using UnityEngine;

namespace SlapNetwork.Impl.Steam
{

    class SteamLidgrenClientLayer : IClient
    {
        IClient realClient;

        public SteamLidgrenClientLayer(IClient realClient)
        {
            this.realClient = realClient;
            UnityEngine.Debug.Log("SteamLidgrenClientLayer active");
        }

        public ConnectionStatus ConnectionStatus => realClient.ConnectionStatus;

        public bool CurrentRegion(out RegionData reg)
        {
            return realClient.CurrentRegion(out reg);
        }

        public IUser User => realClient.User;

        public ILobbySearchParams CreateLobbySearchParams()
        {
            return realClient.CreateLobbySearchParams();
        }

        public void Disconnect()
        {
            realClient.Disconnect();
        }

        public Job<NetworkResult> Delete()
        {
            return realClient.Delete();
        }

        public Job<UserData> GetUserData(UserDataRequest request)
        {
            return realClient.GetUserData(request);
        }

        public Job<ILobby> JoinLobby(ILobbyId id, LobbyJoinParams args)
        {
            return realClient.JoinLobby(id, args);
        }

        public Job<List<LobbyListResult>> ListLobbies(ILobbySearchParams args)
        {
            return realClient.ListLobbies(args);
        }

        /// <summary>
        /// Marks the cases where Steam P2P cannot be used; RequestConnection answers them by
        /// falling back instead of failing.
        /// </summary>
        class NotAvailableException : Exception{
            public NotAvailableException(string msg) : base(msg){}
        }

        Job<IPeerConnection> SteamPeerConnFallback(IUser toUser)
        {
            return toUser.GetFullUserId()
                .Then(userid => {
                    var steamPrefix = "steam:";
                    // The part after the prefix is parsed as hex, so steam:1A gives 26, while
                    // steam:zz or an id without the prefix counts as not available.
                    if (userid.IndexOf(steamPrefix) == 0)
                    {
                        var steamidSubstr = userid.Substring(steamPrefix.Length);
                        if (ulong.TryParse(steamidSubstr,
                            NumberStyles.HexNumber, 
                            CultureInfo.InvariantCulture,
                            out var steamidint ))
                        {
                            var steamid = new Steamworks.CSteamID(steamidint);
                            return SteamNetworkMessagePump.Instance.RequestPeerConn(steamid);
                        }
                        throw new NotAvailableException("Invalid steam id: " + steamidSubstr + " (" + userid +")");
                    }
                    else
                    {
                        throw new NotAvailableException("Steam P2P fallback not available");
                    }
                })
                .Then(pc => {
                    // The caller's toUser is kept, paired with the target id that the pump
                    // reports.
                    return (IPeerConnection)new SteamPeerConnectionImpl(toUser, pc.target, pc);
                });
        }

        public Job<IPeerConnection> RequestConnection(IUser toUser)
        {
            return new Job<IPeerConnection>((resolve, reject) => {
                SteamPeerConnFallback(toUser)
                    .Then(resolve)
                    .Catch(err => {
                        // Any other error, such as a failed Steam connection attempt, rejects
                        // without trying the wrapped client.
                        if (err is NotAvailableException)
                        {
                            Debug.Log(err.Message);
                            realClient.RequestConnection(toUser)
                                .Then(resolve, reject);
                        } else
                        {
                            reject(err);
                        }
                    });
            });
        }

        public void SendTestMessage(string msg)
        {
            realClient.SendTestMessage(msg);
        }

        public Job<NetworkResult> SetUserData(UserData data)
        {
            // Stats go to Steam first, and the caller receives the wrapped client's Job.
            SteamClientImpl.PushDataToSteam(data);
            return realClient.SetUserData(data);
        }

        public Job<ILobby> StartLobby(LobbyStartParams args)
        {
            return realClient.StartLobby(args);
        }
    }

}
