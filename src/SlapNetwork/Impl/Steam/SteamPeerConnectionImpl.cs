/*
 * Presents one remote Steam user as an IPeerConnection layered on a shared PeerConn. The pump
 * pushes incoming packets into this object's queue and, once per frame, raises OnGetData through
 * SendEvents. Callers then drain the queue with PeekMessage and ReadMessage. Sends go straight to
 * Steam P2P. Close closes the whole shared PeerConn, which disconnects every connection registered
 * on it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Steamworks;

namespace SlapNetwork.Impl.Steam
{
    public class SteamPeerConnectionImpl : IPeerConnection
    {
        public event Action OnGetData;
        public event Action OnDisconnect;
        public IUser Peer { get; private set; }

        public ConnectionStatus Status
        {
            // Mirrors the shared PeerConn, so it changes for every connection to the same user at
            // once.
            get { return peerConn.active ? ConnectionStatus.Connected : ConnectionStatus.Disconnected; }
        }

        private CSteamID steamUser;
        private SteamNetworkMessagePump.PeerConn peerConn;

        /// <summary>
        /// Set by PushData and cleared by SendEvents, so several packets in one frame raise a
        /// single event.
        /// </summary>
        bool gotData;
        private Queue<byte[]> dataQueue = new Queue<byte[]>();
        bool firstSend;
        bool firstPush;
        bool firstRead;

        public SteamPeerConnectionImpl(IUser user, CSteamID steamId, SteamNetworkMessagePump.PeerConn peerConn)
        {
            Peer = user;
            steamUser = steamId;
            this.peerConn = peerConn;
            // Field initializers run first, so dataQueue already exists when Register pushes
            // buffered packets into it.
            peerConn.Register(this);
            firstSend = true;
            firstPush = true;
            firstRead = true;
        }

        public void Close()
        {
            peerConn.Close();
        }

        /// <summary>
        /// Pulls pending Steam packets first, then reports the next message's length without
        /// dequeuing it, so the caller can size the buffer for ReadMessage.
        /// </summary>
        public bool PeekMessage(out PeerMessageData data)
        {
            peerConn.SyncData();
            if (dataQueue.Count > 0)
            {
                data = new PeerMessageData(Peer, dataQueue.Peek().Length);
                return true;
            }

            data = new PeerMessageData();
            return false;
        }

        /// <summary>
        /// buffer must hold at least the peeked length, or Array.Copy throws. An empty queue yields
        /// written = 0.
        /// </summary>
        public void ReadMessage(byte[] buffer, out int written)
        {
            if (dataQueue.Count > 0)
            {
                var d = dataQueue.Dequeue();
                Array.Copy(d, buffer, d.Length);
                written = d.Length;

                if (firstRead)
                {
                    firstRead = false;
                    Debug.Log("Steam P2P reading first data from " + steamUser.m_SteamID.ToString() + " (" + d.Length.ToString() + ")");
                }
            }
            else
            {
                written = 0;
            }
        }

        public void Send(byte[] data, bool reliable)
        {
            if (firstSend)
            {
                firstSend = false;
                Debug.Log("Steam P2P sending first data to " + steamUser.m_SteamID.ToString() + " (" + data.Length.ToString() + ")");
            }

            // A failed send is only logged; the caller is not told.
            if(!SteamNetworking.SendP2PPacket(steamUser, data, (uint)data.Length, reliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliable))
            {
                Debug.LogWarning("Steam P2P packet not sent to user " + steamUser.m_SteamID);
            }
        }

        public void PushData(byte[] data)
        {
            if (firstPush)
            {
                firstPush = false;
                Debug.Log("SteamP2P pushing first data from " + steamUser.m_SteamID.ToString() + " (" + data.Length.ToString() + ")");
            }

            dataQueue.Enqueue(data);
            gotData = true;
        }

        // send next frame, should make it deterministic
        public void SendEvents()
        {
            // Called by the pump each frame from UpdateP2PConnections.
            if (gotData)
            {
                gotData = false;
                if (OnGetData != null)
                {
                    OnGetData();
                }
            }
        }

        /// <summary>
        /// Only raises OnDisconnect. The PeerConn has already dropped this connection from its list
        /// by the time this runs.
        /// </summary>
        public void WasClosed()
        {
            if(OnDisconnect != null)
            {
                OnDisconnect();
            }
        }
    }
}
