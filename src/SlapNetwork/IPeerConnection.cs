/*
 * Link to one peer IUser. Send is reliable when the flag is omitted. PeekMessage fills a
 * PeerMessageData and returns a bool, and ReadMessage copies data into a caller buffer and reports
 * its length. OnGetData and OnDisconnect are Action events.
 */
using System;





using Quatevik.Async;



namespace SlapNetwork

{
    public interface IPeerConnection

    {

        IUser Peer

        {

            get;

        }



        void Send(byte[] data, bool reliable = true);



        bool PeekMessage(out PeerMessageData data);



        void ReadMessage(byte[] buffer, out int length);



        ConnectionStatus Status

        {

            get;

        }



        void Close();



        event Action OnGetData;



        event Action OnDisconnect;

    }

}
