/*
 * Adapts one Lidgren connection to another player into IPeerConnection. HandleData queues each
 * incoming payload with its sender and then raises OnGetData. Readers call PeekMessage for the
 * sender and size of the oldest payload, and ReadMessage to copy it out; both work under the same
 * queue lock. Send wraps bytes in a new outgoing message on channel 0.
 */
using Lidgren.Network;
using System;
using System.Collections.Generic;

namespace SlapNetwork.Impl
{
    class PeerConnection : IPeerConnection
    {
        NetPeer peer;
        NetConnection remote;

        public PeerConnection(NetPeer peer, NetConnection remote, IUser user)
        {
            this.peer = peer;
            this.remote = remote;
            Peer = user;
        }

        public IUser Peer { get; private set; }

        public NetConnection Remote
        {
            get
            {
                return remote;
            }
        }

        Queue<Message> incomingMessages = new Queue<Message>();
        /// <summary>
        /// Queues LengthBytes bytes of the message together with the sender, then raises OnGetData
        /// after the lock is released, so handlers don't run while the queue is locked.
        /// </summary>
        public void HandleData(NetIncomingMessage msg, IUser sender)
        {

            lock (incomingMessages)
            {
                int size = msg.LengthBytes;
                byte[] arr = msg.ReadBytes(size);

                incomingMessages.Enqueue(new Message(sender, arr));
            }
            if (OnGetData != null)
                OnGetData();

        }

        public void HandleDisconnect()
        {
            if (OnDisconnect != null)
                OnDisconnect();
        }

        public ConnectionStatus Status
        {
            get
            {
                // Four Lidgren states map one to one; any other state, such as those during
                // connection setup, reports Unknown.
                switch (remote.Status)
                {
                    case NetConnectionStatus.None:
                        return ConnectionStatus.None;
                    case NetConnectionStatus.Connected:
                        return ConnectionStatus.Connected;
                    case NetConnectionStatus.Disconnecting:
                        return ConnectionStatus.Disconnecting;
                    case NetConnectionStatus.Disconnected:
                        return ConnectionStatus.Disconnected;
                }
                return ConnectionStatus.Unknown;
            }
        }

        public event Action OnGetData;
        public event Action OnDisconnect;

        public void Close()
        {
            remote.Disconnect("bye");
        }

        public bool PeekMessage(out PeerMessageData data)
        {
            lock (incomingMessages)
            {
                if (incomingMessages.Count > 0)
                {
                    Message msg = incomingMessages.Peek();
                    data = new PeerMessageData(msg.sender, msg.data.Length);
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
        /// buffer must be at least as long as the size PeekMessage reported, or BlockCopy throws.
        /// With an empty queue, length is 0 and buffer is left untouched.
        /// </summary>
        public void ReadMessage(byte[] buffer, out int length)
        {
            lock (incomingMessages)
            {
                if (incomingMessages.Count > 0)
                {
                    Message msg = incomingMessages.Dequeue();
                    Buffer.BlockCopy(msg.data, 0, buffer, 0, msg.data.Length);
                    length = msg.data.Length;
                }
                else
                    length = 0;
            }
        }

        public void Send(byte[] data, bool reliable)
        {
            var callOpts = peer.CreateMessage(data.Length);
            callOpts.Write(data);
            // When reliable is true, ReliableUnordered is used, so reliable messages may arrive
            // out of order; otherwise Unreliable is used. Both go on channel 0.
            remote.SendMessage(callOpts, reliable ? NetDeliveryMethod.ReliableUnordered : NetDeliveryMethod.Unreliable, 0);
        }

        struct Message
        {
            public IUser sender;
            public byte[] data;

            public Message(IUser sender, byte[] data)
            {
                this.sender = sender;
                this.data = data;
            }
        }
    }
}
