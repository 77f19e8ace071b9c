/*
 * Like LobbyExtData, but owner and members are Int64 ids and maxMembers is an Int16; in a default
 * instance both lists are null.
 */
using System;



using System.Collections.Generic;

using Lidgren.Network;



namespace SlapNetwork.Messages.Server

{

    public struct SendLobbyExtData

    {

        public Int64 owner;



        public Int16 maxMembers;



        public List<Int64> members;



        public List<LobbyDataPair> data;

    }

}
