/*
 * Drives Steam P2P networking from a Unity object that survives scene loads. Each frame it drains
 * waiting packets, routes each one by sender id to a PeerConn, polls every PeerConn's session
 * state, and then runs Steam callbacks. A PeerConn stands for one remote user and fans incoming
 * packets out to its registered SteamPeerConnectionImpl objects, buffering them while none is
 * registered. RequestPeerConn opens outgoing sessions with a handshake packet and returns a job
 * that resolves when the session turns active. Incoming sessions are accepted automatically, and
 * any unknown sender gets a PeerConn. Steamworks is initialised once through Init and shut down
 * when the object is destroyed.
 */
using System.Text;
using Steamworks;
using Quatevik.Async;
using System.Collections.Generic;
using UnityEngine;

namespace SlapNetwork.Impl.Steam
{
    public class SteamNetworkMessagePump : MonoBehaviour
    {
        public static AppId_t AppId { get { return SteamNetworkImpl.AppId; } }
        
        /// <summary>
        /// Sent reliably to open a session. On receipt, a packet counts as the handshake only on an
        /// exact length and byte match, and such packets are never delivered as data.
        /// </summary>
        private static byte[] handshake = { 45, 46, 1, 2, 66 };
        
        /// <summary>
        /// active means the Steam session is usable. closed means Close has run, and the pump drops
        /// the conn from activePeerConns on its next update.
        /// </summary>
        public class PeerConn
        {
            public CSteamID target;
            /// <summary>
            /// Pending job handed to RequestPeerConn callers. It is resolved once by Activate or
            /// rejected by PeerConnError, and detached from the conn first in both cases.
            /// </summary>
            public JobTag<PeerConn> connJob;
            public bool active;
            public bool closed;

            // not rly peer conns, but rachet the setup into one place
            public List<byte[]> bufferQueue = new List<byte[]>();
            public List<SteamPeerConnectionImpl> realConns = new List<SteamPeerConnectionImpl>();

            private SteamNetworkMessagePump msgPump;
            /// <summary>
            /// Gates only a one-time log line.
            /// </summary>
            private bool firstData;

            public PeerConn(CSteamID target, SteamNetworkMessagePump msgPump)
            {
                this.target = target;
                this.msgPump = msgPump;
                this.firstData = true;
            }

            public void SyncData()
            {
                msgPump.SyncP2PData();
            }

            /// <summary>
            /// connJob is detached before Resolve, so re-entry from a continuation cannot resolve
            /// the same job twice.
            /// </summary>
            public void Activate()
            {
                active = true;

                if(connJob != null)
                {
                    var job = connJob;
                    connJob = null;
                    job.Resolve(this);
                }

                // process buffered data
                if(bufferQueue.Count > 0 && realConns.Count > 0)
                {
                    foreach(var data in bufferQueue)
                    {
                        foreach (var realConn in realConns)
                        {
                            realConn.PushData(data);
                        }
                    }

                    bufferQueue.Clear();
                }
            }

            /// <summary>
            /// Delivery does not depend on active: with any registered connection, data goes
            /// straight through; with none, it is queued.
            /// </summary>
            public void GotData(byte[] data)
            {
                if(realConns.Count > 0)
                {
                    if (firstData)
                    {
                        firstData = false;
                        Debug.Log("Steam P2P conn got first data from " + target.m_SteamID.ToString() + " (" + data.Length.ToString() + ")");
                    }

                    foreach(var realConn in realConns)
                    {
                        realConn.PushData(data);
                    }
                }
                else
                {
                    if (firstData)
                    {
                        firstData = false;
                        Debug.Log("Steam P2P buffering first data from " + target.m_SteamID.ToString() + " (" + data.Length.ToString() + ")");
                    }

                    bufferQueue.Add(data);
                }
            }

            /// <summary>
            /// A connection registered after activation receives the backlog at once; one
            /// registered before activation waits for Activate. The queue is cleared after the
            /// first flush, so later registrations see only newer packets.
            /// </summary>
            public void Register(SteamPeerConnectionImpl conn)
            {
                realConns.Add(conn);

                if (active && bufferQueue.Count > 0)
                {
                    foreach (var data in bufferQueue)
                    {
                        conn.PushData(data);
                    }

                    bufferQueue.Clear();
                }
            }

            public void Unregister(SteamPeerConnectionImpl conn)
            {
                realConns.Remove(conn);
            }

            /// <summary>
            /// realConns is swapped for a new list before notifying. A WasClosed handler that calls
            /// Unregister or Close again therefore does not change the list being iterated.
            /// </summary>
            public void Close()
            {
                Debug.Log("Closing steam P2P conn to " + target.m_SteamID.ToString());

                active = false;
                closed = true;
                SteamNetworking.CloseP2PSessionWithUser(target);

                // notify all of closure, de-register
                var conns = realConns;
                realConns = new List<SteamPeerConnectionImpl>();
                foreach (var conn in conns)
                {
                    conn.WasClosed();
                }
            }
        }

        /// <summary>
        /// activePeerConns is polled every frame, and peerConnLookup maps a sender's 64-bit id to
        /// its PeerConn for routing. Both are filled together whenever a conn is created.
        /// </summary>
        private List<PeerConn> activePeerConns = new List<PeerConn>();
        private Dictionary<ulong, PeerConn> peerConnLookup = new Dictionary<ulong, PeerConn>();
        /// <summary>
        /// Starts at 1200 bytes, grows when a larger packet is announced, and never shrinks.
        /// </summary>
        private byte[] readBuffer = new byte[1200];

        /// <summary>
        /// Kept in a field so the delegate handed to native code stays referenced and is not
        /// garbage collected.
        /// </summary>
        private SteamAPIWarningMessageHook_t m_SteamAPIWarningMessageHook;
        private bool steamInited = false;
        /// <summary>
        /// attemptedInit makes Init run once even when SteamAPI.Init fails. steamInited records
        /// success and gates all per-frame work.
        /// </summary>
        private bool attemptedInit = false;
        private static SteamNetworkMessagePump instance;

        private static void SteamAPIDebugTextHook(int nSeverity, StringBuilder pchDebugText)
        {
            Debug.LogWarning(pchDebugText);
        }

        /// <summary>
        /// Every incoming session request is accepted, so a remote peer that opens the session
        /// first can reach UpdateP2PData.
        /// </summary>
        private void OnP2PSessionRequest(P2PSessionRequest_t pCallback)
        {
            SteamNetworking.AcceptP2PSessionWithUser(pCallback.m_steamIDRemote);
        }

        private void OnP2PConnectFail(P2PSessionConnectFail_t pCallback)
        {
            Debug.LogWarning("P2PConnectFail " + pCallback.m_steamIDRemote.ToString() + "; " + pCallback.m_eP2PSessionError.ToString());
        }

        /// <summary>
        /// The two version checks only log errors; setup continues either way. Only a SteamAPI.Init
        /// failure stops setup, which leaves steamInited false.
        /// </summary>
        private void InitSteamWorks()
        {
            // Init Steamworks code
            if (!Steamworks.Packsize.Test())
            {
                Debug.LogError("[Steamworks.NET] Packsize Test returned false, the wrong version of Steamworks.NET is being run in this platform.", this);
            }

            if (!Steamworks.DllCheck.Test())
            {
                Debug.LogError("[Steamworks.NET] DllCheck Test returned false, One or more of the Steamworks binaries seems to be the wrong version.", this);
            }

            steamInited = SteamAPI.Init();
            if (!steamInited)
            {
                Debug.LogError("[Steamworks.NET] SteamAPI_Init() failed. Refer to Valve's documentation or the comment above this line for more information.", this);
                return;
            }

            Debug.Log("SteamWorks is setup");

            if (m_SteamAPIWarningMessageHook == null)
            {
                // Set up our callback to recieve warning messages from Steam.
                // You must launch with "-debug_steamapi" in the launch args to recieve warnings.
                m_SteamAPIWarningMessageHook = new SteamAPIWarningMessageHook_t(SteamAPIDebugTextHook);
                SteamClient.SetWarningMessageHook(m_SteamAPIWarningMessageHook);
            }
        }

        private void KillSteam()
        {
            if (steamInited)
            {
                SteamAPI.Shutdown();
            }
        }

        /// <summary>
        /// Repeat calls do nothing. The P2P callbacks are created even if Steamworks failed to
        /// initialise.
        /// </summary>
        public void Init()
        {
            if (!attemptedInit)
            {
                attemptedInit = true;
                InitSteamWorks();

                // init callbacks
                Callback<P2PSessionRequest_t>.Create(OnP2PSessionRequest);
                Callback<P2PSessionConnectFail_t>.Create(OnP2PConnectFail);
            }
        }

        public bool IsInited
        {
            get { return steamInited; }
        }

        /// <summary>
        /// Covers a pump that was started without SteamApplicationImpl. After a failed init,
        /// attemptedInit stops Init from retrying.
        /// </summary>
        private void Start()
        {
            if (!steamInited)
            {
                Init();
            }
        }

        private void OnDestroy()
        {
            KillSteam();
        }
        
        /// <summary>
        /// Compares bytes only when the length matches the handshake exactly.
        /// </summary>
        private static bool IsHandshake(byte[] data, int msgLen)
        {
            if (msgLen != handshake.Length)
            {
                return false;
            }

            for (var i = 0; i < msgLen; ++i)
            {
                if (data[i] != handshake[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reuses an existing PeerConn for the user: if it is active, a resolved job is returned;
        /// otherwise the pending connJob is returned, created if none is pending. Only a user with
        /// no PeerConn gets a new conn and a handshake. A failed send is logged, but the pending
        /// job is still returned, and session polling in UpdateP2PConnections later settles it.
        /// </summary>
        public Job<PeerConn> RequestPeerConn(CSteamID user)
        {
            // par for the course, search
            foreach (var c in activePeerConns)
            {
                if (c.target != user)
                {
                    continue;
                }

                if (c.active)
                {
                    Debug.Log("Has a connection to user " + user.ToString());
                    return Job<PeerConn>.Resolved(c);
                }

                if(c.connJob == null)
                {
                    c.connJob = new JobTag<PeerConn>();
                }

                return c.connJob.Job;
            }

            Debug.Log("Requesting new Steam P2P connection to user " + user.ToString());

            // if we don't, create and return
            var result = new PeerConn(user, this);
            // The conn goes into both collections before the handshake is sent, so a reply routed
            // by UpdateP2PData finds it.
            peerConnLookup[user.m_SteamID] = result;
            activePeerConns.Add(result);

            result.connJob = new JobTag<PeerConn>();

            // send hello within SteamConn
            if (!SteamNetworking.SendP2PPacket(user, handshake, (uint)handshake.Length, EP2PSend.k_EP2PSendReliable /* reliable for handshake */))
            {
                Debug.LogError("SteamP2P handshake not sent to " + user.m_SteamID);
            }

            return result.connJob.Job;
        }
        
        /// <summary>
        /// Drains every available packet this frame. The buffer is grown to the announced size
        /// first, so the read has room for the whole packet. Any packet from a sender, handshake
        /// included, activates a pending conn, but only non-handshake payloads are delivered.
        /// </summary>
        private void UpdateP2PData()
        {
            uint msgLen;
            while(SteamNetworking.IsP2PPacketAvailable(out msgLen))
            {
                if(readBuffer.Length < msgLen)
                {
                    Debug.LogWarning("Resizing message buffer");
                    System.Array.Resize(ref readBuffer, (int)msgLen);
                }

                CSteamID senderId;
                if(SteamNetworking.ReadP2PPacket(readBuffer, (uint)readBuffer.Length, out msgLen, out senderId))
                {
                    PeerConn conn;
                    if(!peerConnLookup.TryGetValue(senderId.m_SteamID, out conn))
                    {
                        peerConnLookup[senderId.m_SteamID] = conn = new PeerConn(senderId, this);
                        // let it know we're active for the response
                        conn.active = true;
                        activePeerConns.Add(conn);
                    }

                    // any packet activates our conn
                    if(!conn.active)
                    {
                        conn.Activate();
                    }

                    if (!IsHandshake(readBuffer, (int)msgLen))
                    {
                        // A new array per packet is needed because readBuffer is overwritten by
                        // the next read, and receivers keep these arrays in their queues.
                        var data = new byte[msgLen];
                        System.Array.Copy(readBuffer, data, msgLen);
                        conn.GotData(data);
                    }
                }
            }
        }

        /// <summary>
        /// Exposed through PeerConn.SyncData so PeekMessage can pull packets at once, without
        /// waiting for the next Update.
        /// </summary>
        private void SyncP2PData()
        {
            UpdateP2PData();
        }

        /// <summary>
        /// Drops the conn from both collections and detaches connJob before rejecting it. Waiters
        /// see the error once, and a later RequestPeerConn for the same user starts fresh with a
        /// new handshake. Close then notifies every registered connection.
        /// </summary>
        private void PeerConnError(PeerConn conn, System.Exception e)
        {
            Debug.LogError("Error getting steam P2P conn to " + conn.target.m_SteamID + "; " + e.Message);

            activePeerConns.Remove(conn);
            peerConnLookup.Remove(conn.target.m_SteamID);
            conn.active = false;

            var connJob = conn.connJob;

            conn.connJob = null;

            if (connJob != null) connJob.Reject(e);
            conn.Close();
        }

        /// <summary>
        /// Iterates backwards, so RemoveAt here and the Remove inside PeerConnError, both acting on
        /// the current element, do not skip entries.
        /// </summary>
        private void UpdateP2PConnections()
        {
            for (var i = activePeerConns.Count - 1; i >= 0; --i)
            {
                var activePeer = activePeerConns[i];
                if(activePeer == null)
                {
                    continue;
                }

                if (activePeer.closed)
                {
                    activePeerConns.RemoveAt(i);
                    continue;
                }

                // sync all active conns when we get new data to send to the conns that haven't been pulled yet
                if(activePeer.realConns.Count > 0)
                {
                    foreach (var conn in activePeer.realConns)
                    {
                        // Raises OnGetData at most once per frame for each connection that
                        // received data.
                        conn.SendEvents();
                    }
                }

                P2PSessionState_t sessionState;
                // When Steam reports no session state, the conn is left alone. Not active and not
                // connecting goes to the error path; active activates a pending conn; still
                // connecting waits for a later frame.
                if (SteamNetworking.GetP2PSessionState(activePeer.target, out sessionState))
                {
                    var err = (EP2PSessionError)sessionState.m_eP2PSessionError;

                    if (sessionState.m_bConnectionActive != 1)
                    {
                        if (sessionState.m_bConnecting != 1)
                        {
                            PeerConnError(activePeer, new System.Exception("Peer connection error: " + err.ToString()));
                            continue;
                        }
                    }
                    else
                    {
                        // Activate pending request
                        if (!activePeer.active)
                        {
                            activePeer.Activate();
                        }
                    }
                }
            }
        }
        
        private void UpdateP2PSystem()
        {
            if (steamInited)
            {
                UpdateP2PData();
                UpdateP2PConnections();
            }
        }

        private void UpdateSteam()
        {
            if (steamInited)
            {
                // Runs after packet and session processing, so callback handlers such as session
                // acceptance run at the end of each frame.
                SteamAPI.RunCallbacks();
            }
        }
        
        private void Update()
        {
            UpdateP2PSystem();
            UpdateSteam();
        }

        public static SteamNetworkMessagePump Instance
        {
            get
            {
                // Created on first access, on a new GameObject that is kept across scene loads.
                if(instance == null)
                {
                    var go = new GameObject("SteamNetworkMessagePump");
                    instance = go.AddComponent<SteamNetworkMessagePump>();
                    GameObject.DontDestroyOnLoad(instance);
                }
                return instance;
            }
        }
    }
}
