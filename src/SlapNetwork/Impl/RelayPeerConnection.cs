/*
 * Provides IPeerConnection over a relay client instead of a direct connection. The constructor
 * subscribes to the client's data, join and leave events. Data payloads are queued and read back
 * through PeekMessage and ReadMessage, each attributed to the single Peer. A leave raises
 * OnDisconnect, and Poll drives the relay client.
 */
using Lidgren.Network;
using RelayServer.Client;
using SlapNetwork.Messages;
using System;
using System.Collections.Generic;


namespace SlapNetwork.Impl
{
    class RelayPeerConnection : IPeerConnection
    {
        RelayClient client;
        bool sendCloseMsg;
        public RelayPeerConnection(IUser peer, RelayClient client)
        {
            this.Peer = peer;
            this.client = client;
            this.client.OnData += GotData;
            this.client.OnJoin += GotJoin;
            this.client.OnLeave += GotLeave;
        }


        void GotData(DataMessage msg)
        {
            lock (messageQueue)
            {
                messageQueue.Enqueue(msg.data);
            }
            if (OnGetData != null)
                OnGetData();
        }
        void GotJoin(JoinMessage msg)
        {

        }
        void GotLeave(LeaveMessage msg)
        {
            if (OnDisconnect != null)
                OnDisconnect();
        }

        public IUser Peer { get; private set; }

        /// <summary>
        /// Only two states exist: Connected while the relay client is active, and Disconnected
        /// otherwise.
        /// </summary>
        public ConnectionStatus Status
        {
            get
            {
                if (client.Active)
                    return ConnectionStatus.Connected;
                else
                    return ConnectionStatus.Disconnected;
            }
        }

        public event Action OnGetData;
        public event Action OnDisconnect;

        /// <summary>
        /// Unsubscribes first so the relay's own events stop arriving, then sets sendCloseMsg so
        /// the next Poll raises OnDisconnect for this side's close.
        /// </summary>
        public void Close()
        {
            this.client.OnData -= GotData;
            this.client.OnLeave -= GotLeave;
            this.client.OnJoin -= GotJoin;
            sendCloseMsg = true;
            client.Close();
        }

        Queue<byte[]> messageQueue = new Queue<byte[]>();

        public bool PeekMessage(out PeerMessageData data)
        {
            lock (messageQueue)
            {
                if (messageQueue.Count > 0)
                {
                    // The size is that of the oldest payload, and the sender is always Peer.
                    data = new PeerMessageData(Peer, messageQueue.Peek().Length);
                    return true;
                }
                else
                {
                    data = default(PeerMessageData);
                    return false;
                }
            }
        }



        /// <summary>
        /// buffer must hold at least the size reported by PeekMessage; an empty queue gives length
        /// 0.
        /// </summary>
        public void ReadMessage(byte[] buffer, out int length)
        {
            lock (messageQueue)
            {
                if (messageQueue.Count > 0)
                {
                    byte[] data = messageQueue.Dequeue();
                    Buffer.BlockCopy(data, 0, buffer, 0, data.Length);
                    length = data.Length;
                }
                else
                    length = 0;
            }
        }

        public void Send(byte[] data, bool reliable)
        {
            client.Send(data);
        }

        public bool Active { get { return client.Active; } }

        /// <summary>
        /// On the first poll after Close, this raises a leave for Peer; a UserId that isn't numeric
        /// parses to 0. It returns the relay client's own poll result.
        /// </summary>
        public bool Poll()
        {
            if (sendCloseMsg)
            {
                sendCloseMsg = false;
                long userid;
                long.TryParse(Peer.UserId, out userid);
                this.GotLeave(new LeaveMessage(userid));
            }
            return client.Poll();
        }
    }
}
