using System;

using System.Collections.Generic;


using Quatevik.Async;



namespace SlapNetwork

{
    /// <summary>
    /// Bit values combine with OR. Joinable | Visible | Shared is 7, and None is 0.
    /// </summary>
    public enum LobbyFlags

    {

        None = 0,

        Joinable = 1,

        Visible = 2,

        Shared = 4, // A shared lobby may be joined through join request mechanisms provided by platform.

    }



    public interface ILobby

    {

        ILobbyId LobbyId

        {

            get;

        }



        LobbyStatus Status

        {

            get;

        }



        IUser Owner

        {

            get;

        }



        Job<NetworkResult> SetJoinable(bool joinable);



        Job<NetworkResult> SetVisible(bool visible);



        Job<NetworkResult> SetShared(bool shared);



        Job<NetworkResult> SetMaxMembers(int newNumber);



        int GetMaxMembers();



        Job<NetworkResult> SetPassword(string newPassword);



        Job<NetworkResult> Leave();



        /// <summary>
        /// Unlike the Set methods above, this returns no Job, so nothing reports when it completes.
        /// </summary>
        void SetLobbyData(List<LobbyDataPair> data);



        /// <summary>

        /// Set extra data that is relevant to the local user within this lobby.

        /// This may be useful to signal readiness, chosen character, etc...

        /// </summary>

        void SetUserData(List<LobbyDataPair> data);



        string GetLobbyData(string key);



        string GetUserData(IUser user, string key);



        /// <summary>
        /// Fills a list the caller supplies, so one list can be reused across calls.
        /// </summary>
        void GetMembers(List<IUser> result);



        /// <summary>
        /// Fills a list the caller supplies, like GetMembers.
        /// </summary>
        void GetAllData(List<LobbyDataPair> result);



        void SendChat(string message);



        /// <summary>
        /// Raised when lobby data changes. Subscribers reread it with GetLobbyData or GetAllData.
        /// </summary>
        event Action OnDataUpdated;



        /// <summary>
        /// Raised when members join or leave; call GetMembers to see the current list.
        /// </summary>
        event Action OnMembersUpdated;



        event Action OnOwnerChanged;



        event Action<LobbyChat> OnGotChat;

    }

}
