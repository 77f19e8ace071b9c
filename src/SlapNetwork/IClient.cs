/*
 * This is the client that INetwork.Connect hands back through a Job. Its Job-returning calls cover
 * user data, lobbies, peer connections and deletion. Disconnect, ConnectionStatus, CurrentRegion
 * and User report on the session or end it.
 */
using System.Collections.Generic;




using Quatevik.Async;



namespace SlapNetwork

{
    public interface IClient

    {

        void SendTestMessage(string msg);



        Job<NetworkResult> SetUserData(UserData data);



        Job<UserData> GetUserData(UserDataRequest request);



        Job<ILobby> StartLobby(LobbyStartParams args);



        Job<ILobby> JoinLobby(ILobbyId id, LobbyJoinParams args);



        Job<List<LobbyListResult>> ListLobbies(ILobbySearchParams args);



        /// <summary>
        /// The ILobbySearchParams it returns is the type that ListLobbies takes as its filter
        /// argument.
        /// </summary>
        ILobbySearchParams CreateLobbySearchParams();



        Job<IPeerConnection> RequestConnection(IUser toUser);



        void Disconnect();



        Job<NetworkResult> Delete();



        ConnectionStatus ConnectionStatus

        {

            get;

        }



        bool CurrentRegion(out RegionData region);



        IUser User

        {

            get;

        }

    }

}
