using System.Collections.Generic;


using Quatevik.Async;



namespace SlapNetwork

{
    /// <summary>
    /// Full lobby snapshot returned by RequestFullData. A default value has null lists and a null
    /// owner.
    /// </summary>
    public struct LobbyExtData

    {

        public IUser owner;



        public List<IUser> members;



        public int maxMembers;



        public List<LobbyDataPair> lobbyData;

    }



    public interface ILobbyId

    {

        /// <summary>

        /// Request full data about this lobby. This respresents extra

        /// metadata, which may be quite costly to fetch.

        /// Use id's as desired, this is not meant to be spammed.

        /// </summary>

        Job<LobbyExtData> RequestFullData();



        /// <summary>
        /// String form of this id, which INetwork.GetLobbyForId accepts.
        /// </summary>
        string Id

        {

            get;

        }

    }

}
