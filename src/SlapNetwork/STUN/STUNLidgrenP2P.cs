/*
 * Sets up direct peer-to-peer links between users over one Lidgren NetPeer, using a STUN query to
 * learn the public endpoint and Lidgren's manual NAT introduction to punch through routers. Create
 * starts the peer, runs the STUN query and builds the object. RequestConnection then registers a
 * pending entry per user and sends the punch, with a token both sides derive by XOR-ing their ids.
 * Incoming messages are pumped either by a background thread or by Poll. A NAT success starts
 * connect attempts against a queue of addresses, a Disconnected status moves on to the next
 * address, and a Connected status resolves the job. The conns and connLookup maps are shared
 * between callers and the pumping thread, so every access locks conns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

using Quatevik.Async;

using Lidgren.Network;

using UnityEngine;

namespace SlapNetwork.STUN
{


  public class STUNException : Exception
  {

    public STUNException(string msg) : base(msg) {}
  }

  public class STUNLidgrenP2P : IExternalKeepAlive
  {
    /// <summary>
    /// Endpoints and id that one side hands to the other; either endpoint may be null.
    /// </summary>
    public struct P2PData
    {
      public IPEndPoint remoteAddr;
      public IPEndPoint localAddr;
      public Guid id;

      public P2PData(IPEndPoint remoteAddr, IPEndPoint localAddr, Guid id) {
        this.remoteAddr = remoteAddr;
        this.localAddr = localAddr;
        this.id = id;
      }

      /// <summary>
      /// Layout per endpoint is a length byte, the address bytes and a little-endian UInt16 port,
      /// then a length byte and the 16 Guid bytes. Two IPv4 endpoints take 7+7+17 = 31 bytes, which
      /// Base64 turns into 44 characters.
      /// </summary>
      public string Serialize() {
        using (var stream = new MemoryStream()) {
          using (var writer = new BinaryWriter(stream)) {
            WriteIP(writer, remoteAddr);
            WriteIP(writer, localAddr);
            WriteGuid(writer, id);
            return Convert.ToBase64String(stream.ToArray());
          }
        }
      }

      /// <summary>
      /// Reads fields in the same order Serialize wrote them. Bad Base64 throws FormatException,
      /// and truncated input throws EndOfStreamException from BinaryReader.
      /// </summary>
      public static P2PData Deserialize(string data) {
        using (var stream = new MemoryStream(Convert.FromBase64String(data))) {
          using (var reader = new BinaryReader(stream)) {
            var a = ReadIP(reader);
            var b = ReadIP(reader);
            var id = ReadGuid(reader);
            return new P2PData(a, b, id);
          }
        }
      }

      static void WriteIP(BinaryWriter writer, IPEndPoint ip) {
        if (ip == null) {
          // Write zero length buffer, which will send back null IP
          writer.Write((byte) 0);
        } else {
          var bytes = ip.Address.GetAddressBytes();
          writer.Write((byte) bytes.Length);
          writer.Write(bytes);
          writer.Write((UInt16)ip.Port);
        }
      }

      /// <summary>
      /// A zero length byte is the marker WriteIP uses for a null endpoint.
      /// </summary>
      static IPEndPoint ReadIP(BinaryReader reader) {
        var length = reader.ReadByte();
        if (length <= 0) {
          return null;
        }
        var bytes = reader.ReadBytes(length);
        var port = reader.ReadUInt16();
        return new IPEndPoint(new IPAddress(bytes), port);
      }

      static void WriteGuid(BinaryWriter writer, Guid id) {
        var bytes = id.ToByteArray();
        writer.Write((byte) bytes.Length);
        writer.Write(bytes);
      }

      /// <summary>
      /// The Guid constructor needs exactly 16 bytes; a zero length gives Guid.Empty.
      /// </summary>
      static Guid ReadGuid(BinaryReader reader) {
        var length = reader.ReadByte();
        if (length > 0) {
          var bytes = reader.ReadBytes(length);
          return new Guid(bytes);
        }
        return Guid.Empty;
      }

    }

    /// <summary>
    /// Structure used to keep track of pending connections.
    /// </summary>
    private class PendingConnection
    {
      /// <summary>
      /// Supplies the NetPeer that Resolve hands to the PeerConnection.
      /// </summary>
      STUNLidgrenP2P owner;

      /// <summary>
      /// Peer we're attempting to connect to.
      /// </summary>
      public IUser Peer { get; private set; }

      /// <summary>
      /// ID for that specific connection which is used for NAT hole punching.
      /// </summary>
      public Guid Id { get; private set; }

      /// <summary>
      /// The remote side's endpoints and id, used by InitiateConnect to choose which address to try
      /// first.
      /// </summary>
      public P2PData PeerData { get; private set; }

      /// <summary>
      /// Async job which will be resolved as soon as the connection attempt succeeds.
      /// </summary>
      public JobTag<IPeerConnection> Job { get; private set; }

      /// <summary>
      /// Set only by Resolve; a non-null value is what the timeout in RequestConnection checks for
      /// success.
      /// </summary>
      public SlapNetwork.Impl.PeerConnection PeerConnection { get; private set; }

      public NetConnection Connection { get; private set; }


      /// <summary>
      /// Stays null until the first PushAddress. Its existence, not its contents, is what makes
      /// IsConnecting true.
      /// </summary>
      Queue<IPEndPoint> connectTargets;

      /// <summary>
      /// Whether this connection is waiting for a response on this request (and is
      /// trying to connect).
      /// </summary>
      public bool IsConnecting { get { return connectTargets != null && PeerConnection == null; } }

      public PendingConnection(STUNLidgrenP2P owner, IUser peer, Guid id, P2PData peerData, JobTag<IPeerConnection> job) {
        this.owner = owner;
        this.Peer = peer;
        this.PeerData = peerData;
        this.Id = id;
        this.Job = job;
      }

      /// <summary>
      /// The queue is created before the null check, so even two null addresses mark the entry as
      /// connecting while leaving nothing to pop.
      /// </summary>
      public void PushAddress(IPEndPoint addr) {
        if (connectTargets == null) {
          connectTargets = new Queue<IPEndPoint>();
        }
        if (addr == null) {
          return;
        }
        connectTargets.Enqueue(addr);
      }

      /// <summary>
      /// A null result is what StartConnection treats as "address list exhausted".
      /// </summary>
      public IPEndPoint PopAddress() {
        if (connectTargets != null && connectTargets.Count > 0) {
          return connectTargets.Dequeue();
        }
        return null;
      }

      /// <summary>
      /// PeerConnection is assigned before the job resolves, so continuations and the timeout
      /// already see the connected state.
      /// </summary>
      public void Resolve(NetConnection conn) {
        Debug.Log("Resolved peer conn for user " + Peer.UserId);
        Connection = conn;
        PeerConnection = new SlapNetwork.Impl.PeerConnection(owner.peer, conn, Peer);
        Job.Resolve(PeerConnection);
      }

      public void Reject(Exception error) {
        Job.Reject(error);
      }
    }

    INetwork network;
    NetPeer peer;
    // This stores the server's last known public address.
    IPEndPoint remoteAddr;
    IPEndPoint localAddr;

    IUser localUser;
    /// <summary>
    /// Random per instance. It decides which side is master and is XOR-ed with the remote id to
    /// make the punch token.
    /// </summary>
    Guid localId;

    // Connection handling

    Dictionary<IUser, PendingConnection> conns = new Dictionary<IUser, PendingConnection>();
    /// <summary>
    /// Maps every endpoint tried or connected to its pending entry, so one entry can have several
    /// keys. Guarded by the lock on conns.
    /// </summary>
    Dictionary<IPEndPoint, PendingConnection> connLookup = new Dictionary<IPEndPoint, PendingConnection>();

    /// <summary>
    /// Cleared by Stop or by the pumping thread when the peer stops; it is read by that thread
    /// without a lock.
    /// </summary>
    bool isRunning;
    public bool IsRunning { get { return isRunning; } }

    /// <summary>
    /// With threaded set, a background thread pumps messages; otherwise the caller must call Poll
    /// regularly.
    /// </summary>
    public STUNLidgrenP2P(INetwork network, NetPeer peer, IUser localUser, IPEndPoint remote, IPEndPoint local, bool threaded) {
      this.network = network;
      this.peer = peer;
      this.remoteAddr = remote;
      this.localAddr = local;
      this.localUser = localUser;
      localId = Guid.NewGuid();
      isRunning = true;

      if (threaded) {
        new System.Threading.Thread(ThreadFunc).Start(this);
      }
    }


    // Public API

    public P2PData PeerData { get { return new P2PData(remoteAddr, localAddr, localId); } }

    public Job<IPeerConnection> RequestConnection(P2PData peerData, IUser peer, float timeout, out bool master) {
      // Guid.CompareTo is antisymmetric, so with distinct ids exactly one side becomes master.
      master = peerData.id.CompareTo(localId) > 0;
      PendingConnection conn;

      lock (conns) {
        if (conns.TryGetValue(peer, out conn)) {
          // A repeat request for the same user returns the existing job without a new timeout or
          // punch. This includes an entry HandlePeerConnect created because the other side
          // connected first.
          return conn.Job.Job;
        }
        Debug.Log("Create new pending P2P connection to " + peer.UserId + " (" + IpToStr(peerData.remoteAddr) + " - " + IpToStr(peerData.localAddr) + ")");
        // XOR is commutative, so both sides derive the same token from the two ids.
        var id = Combine(this.PeerData.id, peerData.id);
        conns[peer] = conn = new PendingConnection(this, peer, id, peerData, new JobTag<IPeerConnection>());
      }

      if (!master) {
        Debug.Log("We are connect target, await connection...");
      }

      // Once the wait ends, an entry that never connected is removed and its job is rejected.
      SlapNetwork.Impl.SlapNetMessagePump.Wait(timeout).Then(() => {
        // If connection was successful, PeerConnection should be set
        if (conn.PeerConnection == null) {
          ClearConnection(conn);
          conn.Reject(new TimeoutException("Target connection timeout"));
        }
      });

      // The token string comes back with NatIntroductionSuccess, where HandleNATIntro parses it to
      // find this entry.
      SendNATPunch(!master, conn.Id.ToString(), peerData.localAddr, peerData.remoteAddr);

      return conn.Job.Job;
    }

    /// <summary>
    /// Guarded by isRunning so a second call does not shut the peer down again; the polling thread
    /// exits on the next loop check.
    /// </summary>
    public void Stop() {
      if (isRunning) {
        isRunning = false;
        peer.Shutdown("bye");
      }
    }

    public void Poll() {
      // A timeout of 0 makes ReadTimeout non-blocking, so this only drains messages already
      // queued.
      this.DoPoll(0);
    }

    // Implementation

    static string IpToStr(IPEndPoint ip) {
      return ip == null ? "???" : ip.ToString();
    }

    static bool IsOnSameNetwork(IPEndPoint a, IPEndPoint b) {
      if (a == null || b == null) {
        return true;
      }
      if (a.Address.Equals(b.Address)) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// XOR byte by byte: 0x0F ^ 0xF0 gives 0xFF. A Guid combined with itself gives Guid.Empty.
    /// </summary>
    static Guid Combine(Guid A, Guid B) {
      var a = A.ToByteArray();
      var b = B.ToByteArray();
      for (int i = 0; i < a.Length; i++) {
        a[i] ^= b[i];
      }
      return new Guid(a);
    }

    void SendNATPunch(bool master, string token, IPEndPoint local, IPEndPoint remote) {
      Debug.Log("Initiate NAT hole punching");
      peer.ManualNATIntroduction(master, token, local, remote);
    }

    /// <summary>
    /// noLock is true when the caller already holds the lock on conns.
    /// </summary>
    void InitiateConnect(PendingConnection conn, bool noLock) {
      var peerData = conn.PeerData;
      if (IsOnSameNetwork(peerData.remoteAddr, remoteAddr)) {
        // Peer is on the same network as us, just try their local address
        Debug.Log("P2P master attempts connection to local address first");
        TryPeerConnection(peerData.localAddr, peerData.remoteAddr, conn, noLock);
      }
      else {
        Debug.Log("P2P master attempts connection to remote address first");
        TryPeerConnection(peerData.remoteAddr, peerData.localAddr, conn, noLock);
      }
    }

    /// <summary>
    /// Hail layout is the user id string, a length byte with the Guid bytes, and our local
    /// endpoint. HandlePeerConnect reads the fields back in this order.
    /// </summary>
    NetOutgoingMessage WriteConnMessage() {
      var msg = peer.CreateMessage();
      msg.Write(localUser.UserId);
      var bytes = localId.ToByteArray();
      msg.Write((byte) bytes.Length);
      msg.Write(bytes);
      // Write in our own local endpoint address so NAT hole punching can be used
      // in case we're on the same local network!
      msg.Write(PeerData.localAddr);
      return msg;
    }

    /// <summary>
    /// The target is registered in connLookup before Connect, so status messages from that endpoint
    /// can be matched back to this entry. A null target rejects the job and returns false.
    /// </summary>
    bool StartConnection(IPEndPoint target, PendingConnection pending, bool noLock) {
      if (target == null) {
        pending.Reject(new Exception("Address list exhausted"));
        return false;
      }
      Debug.Log("Attempting connect to " + target);
      if (noLock) {
        connLookup[target] = pending;
      } else {
        lock (conns) {
          connLookup[target] = pending;
        }
      }
      var conn = WriteConnMessage();
      peer.Connect(target, conn);
      return true;
    }

    /// <summary>
    /// Null addresses are skipped by PushAddress, so the queue holds zero to two entries and the
    /// primary is popped first.
    /// </summary>
    void TryPeerConnection(IPEndPoint primary, IPEndPoint secondary, PendingConnection pending, bool noLock) {
      pending.PushAddress(primary);
      pending.PushAddress(secondary);
      StartConnection(pending.PopAddress(), pending, noLock);
    }

    /// <summary>
    /// Data is routed by sender endpoint, so it reaches a connection only if that endpoint was
    /// registered in connLookup.
    /// </summary>
    void HandleData(NetIncomingMessage msg) {
      var conn = GetConnection(msg.SenderEndPoint);
      if (conn != null) {
        if (conn.PeerConnection != null) {
          conn.PeerConnection.HandleData(msg, conn.Peer);
        } else {
          Debug.LogWarning("Got data for non-existent peer connection from " + conn.Peer.UserId + " (" + msg.SenderEndPoint + ")");
        }
      } else {
        Debug.LogWarning("Unhandled message from " + msg.SenderEndPoint);
      }
    }

    /// <summary>
    /// Exceptions thrown while reading the hail are caught in HandleMessage, which then disconnects
    /// the sender.
    /// </summary>
    void HandlePeerConnect(NetConnection conn, NetIncomingMessage msg) {
      var hail = conn.RemoteHailMessage;
      if (hail != null) {
        // This is either our own hail message, or an incoming message from an
        // anticipated peer
        var remote = network.GetUserForId(hail.ReadString());
        var length = hail.ReadByte();
        var remoteId = new Guid(hail.ReadBytes(length));
        var remoteLocalAddr = hail.ReadIPEndPoint();

        Debug.Log("Got connection to user " + remote.UserId + " (" + conn.RemoteEndPoint + ")");

        PendingConnection pending;
        lock (conns) {
          // The remote side connected before we requested it, so an entry is created here; a later
          // RequestConnection returns its already resolved job.
          if (!conns.TryGetValue(remote, out pending)) {
            Debug.Log("Anticipate pending P2P connection to " + remote.UserId);
            var id = Combine(this.PeerData.id, remoteId);
            conns[remote] = pending = new PendingConnection(this, remote, id, new P2PData(conn.RemoteEndPoint, remoteLocalAddr, remoteId), new JobTag<IPeerConnection>());
          }
          // The actual remote endpoint may differ from the addresses that were tried, so it is
          // registered as well.
          connLookup[conn.RemoteEndPoint] = pending;
        }
        pending.Resolve(conn);
      } else {
        conn.Disconnect("error:no-hail");
      }
    }

    PendingConnection GetConnection(IPEndPoint addr) {
      lock (conns) {
        PendingConnection pending;
        if (connLookup.TryGetValue(addr, out pending)) {
          return pending;
        }
        return null;
      }
    }

    /// <summary>
    /// Linear scan over all entries to match the combined token.
    /// </summary>
    PendingConnection GetConnection(Guid id) {
      lock (conns) {
        foreach (var kv in conns) {
          var pending = kv.Value;
          if (pending.Id == id) {
            return pending;
          }
        }
        return null;
      }
    }

    /// <summary>
    /// Removes the user entry and every endpoint key pointing at it. Keys are collected first
    /// because a Dictionary cannot be changed while it is enumerated. HandleDisconnect runs outside
    /// the lock.
    /// </summary>
    void ClearConnection(PendingConnection conn) {
      Debug.Log("Clearing all traces of connection to " + conn.Peer.UserId);
      lock (conns) {
        conns.Remove(conn.Peer);
        // Slow!
        List<IPEndPoint> removals = null;
        foreach (var kv in connLookup) {
          var pending = kv.Value;
          if (pending == conn) {
            if (removals == null) {
              removals = new List<IPEndPoint>();
            }
            removals.Add(kv.Key);
          }
        }
        if (removals != null) {
          foreach (var rem in removals) {
            connLookup.Remove(rem);
          }
        }
      }

      if (conn.PeerConnection != null) {
        conn.PeerConnection.HandleDisconnect();
      }
    }

    /// <summary>
    /// While the entry is still connecting, a disconnect means the attempt to that address failed,
    /// so the next queued address is tried. Once the queue is empty, StartConnection rejects the
    /// job and the entry is cleared. After a connection, a disconnect clears the entry and notifies
    /// the PeerConnection.
    /// </summary>
    void HandlePeerDisconnect(NetIncomingMessage msg) {
      var connAddr = msg.SenderEndPoint;
      var reason = msg.ReadString();
      Debug.LogWarning("Connection to " + connAddr + " failed: " + reason);

      var conn = GetConnection(connAddr);
      if (conn != null) {
        if (conn.IsConnecting) {
          var next = conn.PopAddress();
          if (!StartConnection(next, conn, false)) {
            ClearConnection(conn);
          }
        } else {
          ClearConnection(conn);
        }
      } else {
        Debug.Log("Got unknown disconnect from " + connAddr);
      }
    }

    /// <summary>
    /// The check and the start happen under one lock, so a repeated introduction for the same token
    /// starts no second round of attempts. noLock is passed as true because the lock is already
    /// held.
    /// </summary>
    void HandleNATIntro(string connId) {
      var conn = GetConnection(new Guid(connId));
      if (conn != null) {
        lock (conns) {
          if (conn.Connection != null || conn.IsConnecting) {
            Debug.Log("Connection " + connId + " is already active, ignore second NAT message");
            return;
          }
          InitiateConnect(conn, true);
        }
      } else {
        Debug.LogWarning("No such pending connection found: " + connId);
      }
    }

    void HandleMessage(NetIncomingMessage msg) {
      switch (msg.MessageType) {
      case NetIncomingMessageType.Data:
        HandleData(msg);
        break;
      case NetIncomingMessageType.ConnectionApproval:
        // Every incoming request is approved and answered with our hail.
        msg.SenderConnection.Approve(WriteConnMessage());
        break;
      case NetIncomingMessageType.NatIntroductionSuccess:
        var connId = msg.ReadString();
        HandleNATIntro(connId);
        break;
      case NetIncomingMessageType.StatusChanged:
        // The first byte of a StatusChanged message is the new status.
        var status = (NetConnectionStatus) msg.ReadByte();
        if (status == NetConnectionStatus.Connected) {
          try {
            HandlePeerConnect(msg.SenderConnection, msg);
          } catch (Exception e) {
            Debug.LogException(e);
            msg.SenderConnection.Disconnect("error:exception:" + e.Message);
          }
        } else if (status == NetConnectionStatus.Disconnected) {
          HandlePeerDisconnect(msg);
        }
        break;
      case NetIncomingMessageType.WarningMessage:
        Debug.LogWarning("stun-p2p: " + msg.ReadString());
        break;
      case NetIncomingMessageType.ErrorMessage:
        Debug.LogError("stun-p2p: " + msg.ReadString());
        break;
      }
    }

    /// <summary>
    /// timeout is in milliseconds; 0 or less reads without blocking.
    /// </summary>
    static NetIncomingMessage ReadTimeout(NetPeer peer, int timeout) {
      if (timeout <= 0) {
        return peer.ReadMessage();
      }
      return peer.WaitMessage(timeout);
    }

    /// <summary>
    /// Stops once no message arrives within the timeout. Each message is recycled in finally even
    /// when a handler throws, and the exception is only logged, so one bad message does not end the
    /// loop.
    /// </summary>
    void DoPoll(int timeout) {
      NetIncomingMessage msg;
      while ((msg = ReadTimeout(peer, timeout)) != null) {
        try {
          HandleMessage(msg);
        } catch (Exception e) {
          Debug.LogException(e);
        } finally {
          peer.Recycle(msg);
        }
      }
    }

    /// <summary>
    /// With 500 ms waits, the thread notices Stop or a stopped peer within about half a second.
    /// </summary>
    void LocalThreadFunc() {
      while (isRunning) {
        DoPoll(500);
        if (peer.Status == NetPeerStatus.NotRunning) {
          isRunning = false;
          return;
        }
      }
    }

    static void ThreadFunc(object args) {
      ((STUNLidgrenP2P) args).LocalThreadFunc();
      Debug.Log("STUN P2P thread done");
    }

    /// <summary>
    /// Sends a STUN query on the given socket. When the reported public endpoint, port included,
    /// differs from the stored one, it logs a warning but leaves remoteAddr unchanged.
    /// </summary>
    void IExternalKeepAlive.Heartbeat(Socket socket) {
      // This keeps the NAT translation table active.
      STUNUtils.Result res;
      if (STUNUtils.SyncQuerySingle(socket, out res)) {
        if (!res.publicIp.Equals(remoteAddr)) {
          Debug.LogWarning("Public IP changed; " + res.publicIp + " -> " + remoteAddr);
        }
      }
    }

    /// <summary>
    /// Create a STUNLidgrenP2P server.
    /// </summary>
    /// <param name="localUser">Local user identity.</param>
    /// <returns>
    /// STUNLidgrenP2P job if successfully created.
    /// </returns>
    public static Job<STUNLidgrenP2P> Create(INetwork network, IUser localUser, bool threaded) {
      return JobRunner.RunJob(() => {
        var config = new NetPeerConfiguration("slapcity-stun");
        config.AcceptIncomingConnections = true;
        config.EnableMessageType(NetIncomingMessageType.NatIntroductionSuccess);
        config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
        // Limits handshake retries, so a dead address yields a Disconnected status sooner and the
        // next queued address is tried.
        config.MaximumHandshakeAttempts = 2;

        var client = new NetPeer(config);
        // The network loop is paused while the STUN query uses the peer's socket, and it is
        // resumed in both the success and the error path.
        client.PauseNetworkLoop = true;
        client.Start();
        return STUNUtils.Query(client.Socket).Then(res => {
          client.PauseNetworkLoop = false;
          IPAddress localIp;
          // Pairs the machine's LAN address with the port the socket is bound to.
          var localEndpoint = new IPEndPoint(
            NetUtility.GetMyAddress(out localIp),
            client.SocketPort
          );
          // Success! Return a STUNLidgrenP2P object
          return new STUNLidgrenP2P(network, client, localUser, res.publicIp, localEndpoint, threaded);
        }, err => {
          Debug.LogException(err);
          // Not much we can do here? Return a STUNLidgrenP2P object without a public address
          client.PauseNetworkLoop = false;
          IPAddress localIp;
          var localEndpoint = new IPEndPoint(
            NetUtility.GetMyAddress(out localIp),
            client.SocketPort
          );
          // Without a public address, remoteAddr is null, so IsOnSameNetwork is true for every
          // peer and local addresses are always tried first.
          return new STUNLidgrenP2P(network, client, localUser, null, localEndpoint, threaded);
        });
      });
    }
  }
}
