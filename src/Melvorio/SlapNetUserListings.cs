/*
 * Tracks one OnlineConnections.Connection per remote user and maps each connection's status to
 * P2PConnectionState. A link counts as failed once its WaitForConnection promise rejects. Close
 * removes an entry from both links and failed, so a reopened link starts clean. Sending, taking
 * messages and reading ping all go through links; for a user without a link they do nothing,
 * return false, or report 0. CloseAllConnections closes links but keeps them listed, while
 * ClearAllConnections forgets them and closes the OnlineConnections object.
 */
using System.Collections.Generic;
using SlapNetwork;

namespace Melvorio
{
    /// <summary>
    /// The older test scenes' view of peer links, one per accepted user, kept on OnlineConnections:
    /// messages are queued as they arrive and every open link is pinged by it.
    /// </summary>
    public class SlapNetUserListings
    {
        public enum P2PConnectionState
        {
            Connecting,
            Connected,
            Disconnected,
            Error,
            Closed
        }

        private OnlineConnections connections;
        private IUser self;
        private Dictionary<IUser, OnlineConnections.Connection> links = new Dictionary<IUser, OnlineConnections.Connection>();
        /// <summary>
        /// Holds connections whose wait was rejected. GetConnectionState checks this set before the
        /// connection's own status.
        /// </summary>
        private HashSet<OnlineConnections.Connection> failed = new HashSet<OnlineConnections.Connection>();

        public SlapNetUserListings(IClient client)
        {
            connections = new OnlineConnections(client);
            self = client.User;
        }

        private OnlineConnections.Connection Open(IUser user)
        {
            var conn = connections.GetConnection(user);
            links[user] = conn;
            // Failure is recorded against the connection object rather than the user, so a
            // replacement link is judged only by its own state.
            conn.WaitForConnection().Catch(err => failed.Add(conn));
            return conn;
        }

        public void AcceptConnectionOn(IUser user, bool accept)
        {
            // False closes the link. True opens one only when none exists, so repeated accepts
            // keep the current link.
            if (!accept)
            {
                Close(user);
            }
            else if (!links.ContainsKey(user))
            {
                Open(user);
            }
        }

        /// <summary>
        /// Drops the user's link and opens a new one; there is no link to the local user.
        /// </summary>
        public void RefreshConnection(IUser user)
        {
            // The check is a reference comparison with the local user.
            if (user == self)
            {
                return;
            }
            // Even a healthy link is closed and replaced.
            Close(user);
            Open(user);
        }

        public bool HasConnectionTo(IUser user)
        {
            return links.ContainsKey(user);
        }

        public bool HasActiveConnectionTo(IUser user)
        {
            return GetConnectionState(user) == P2PConnectionState.Connected;
        }

        public P2PConnectionState GetConnectionState(IUser user)
        {
            OnlineConnections.Connection conn;
            // Checks run in order: no link gives Closed, a failed link gives Error, and any status
            // other than Connecting or Connected gives Disconnected.
            if (!links.TryGetValue(user, out conn))
            {
                return P2PConnectionState.Closed;
            }
            if (failed.Contains(conn))
            {
                return P2PConnectionState.Error;
            }
            switch (conn.ConnectionStatus)
            {
                case OnlineConnections.Status.Connecting:
                    return P2PConnectionState.Connecting;
                case OnlineConnections.Status.Connected:
                    return P2PConnectionState.Connected;
                default:
                    return P2PConnectionState.Disconnected;
            }
        }

        /// <summary>
        /// The averaged ping in milliseconds; 0 until enough pings came back.
        /// </summary>
        public int AvgPing(IUser user)
        {
            OnlineConnections.Connection conn;
            // Returns 0 both when there is no link and when the ping has not resolved yet.
            return links.TryGetValue(user, out conn) && conn.ResolvedPing ? conn.AveragePing : 0;
        }

        public int Ping(IUser user)
        {
            return AvgPing(user);
        }

        public string ResolvedPing6chars(IUser user)
        {
            OnlineConnections.Connection conn;
            if (links.TryGetValue(user, out conn) && conn.ResolvedPing)
            {
                // For example, 42 becomes "  42ms". Values longer than six chars are not cut.
                return (conn.AveragePing + "ms").PadLeft(6);
            }
            return "   ...";
        }

        /// <summary>
        /// OnlineConnections pings every open link by itself.
        /// </summary>
        public void SendPing(IUser user)
        {
        }

        /// <summary>
        /// OnlineConnections queues messages as they arrive, so there is nothing to poll.
        /// </summary>
        public void ReadP2P()
        {
        }

        public void SendTo(IUser user, byte[] data, bool reliable)
        {
            OnlineConnections.Connection conn;
            if (links.TryGetValue(user, out conn))
            {
                conn.Send(data, reliable);
            }
        }

        public bool TakeMessage(IUser user, out byte[] msg)
        {
            OnlineConnections.Connection conn;
            if (links.TryGetValue(user, out conn))
            {
                // Take the message from the connection's queue, then hand the buffer to
                // RecycleMessage once you are done with it.
                return conn.GetMessage(out msg);
            }
            msg = null;
            return false;
        }

        public void RecycleMessage(byte[] msg)
        {
            ByteArrayPool.PutBytes(msg);
        }

        private void Close(IUser user)
        {
            OnlineConnections.Connection conn;
            if (links.TryGetValue(user, out conn))
            {
                conn.Close();
                links.Remove(user);
                failed.Remove(conn);
            }
        }

        public void CloseAllConnectionsThatAreNot(List<IUser> keep)
        {
            // The keys are copied first because Close removes entries from links during the loop.
            foreach (var user in new List<IUser>(links.Keys))
            {
                if (!keep.Contains(user))
                {
                    Close(user);
                }
            }
        }

        public void CloseAllConnections()
        {
            // The entries stay in links and failed, so HasConnectionTo still returns true
            // afterwards.
            foreach (var conn in links.Values)
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Forgets every link and stops the pinging.
        /// </summary>
        public void ClearAllConnections()
        {
            // Entries are dropped without calling Close on each connection.
            links.Clear();
            failed.Clear();
            connections.Close();
        }
    }
}
