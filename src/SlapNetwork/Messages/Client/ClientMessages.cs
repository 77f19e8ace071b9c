/*
 * Plain data classes whose public fields form the wire layout of client messages. TypeSerializer
 * reads only fields through reflection, so properties such as Type, IsTarget or TransId never
 * travel. Each class keeps a parameterless constructor because TypeSerializer<T> creates the
 * object with new T() before filling its fields. Enum-like values sit in byte fields with a
 * casting property. The Lobby* messages inherit the public lobbyId field from LobbyMessage, and
 * reflection picks it up along with each subclass's own fields.
 */
using System;
using System.Net;
using System.Collections.Generic;

namespace SlapNetwork.Messages.Client {
    [ClientMessage(ClientMessageType.Test)]
    public class TestMessage {
        public string msg;
    }

    public class HailMessage {
        /// <summary>
        /// Held as a byte because TypeSerializer's static table has no enum entry. The constructor
        /// casts ClientHailType down to byte, so only values 0 to 255 round-trip.
        /// </summary>
        public byte hailType;
        /// <summary>
        /// Wrapped in an OptionalSerializer when TypeSerializer builds this type's field list.
        /// </summary>
        [Optional]
        public int version;

        public ClientHailType Type { get { return (ClientHailType)hailType; } }
        public HailMessage() { }
        public HailMessage(ClientHailType type, int version) {
            this.hailType = (byte)type;
            this.version = version;
        }
    }

    public class HailExtended {
        public byte[] publicKey;
        public string userid;

        public HailExtended() { }
        public HailExtended(byte[] publicKey, string userid) {
            this.publicKey = publicKey;
            this.userid = userid;
        }
    }

    public class PeerHailMessage{
        public long userid;
        /// <summary>
        /// Only 1 means target; every other byte reads as not-target, so mode 2 gives IsTarget
        /// false. A byte is used here because TypeSerializer's static table lists no bool entry.
        /// </summary>
        public byte mode;
        [Optional]
        public int version;

        public bool IsTarget { get { return mode == 1; } }
        public PeerHailMessage() {}
        public PeerHailMessage(long userid, bool isTarget, int version) {
            this.userid = userid;
            this.mode = isTarget ? (byte)1 : (byte)0;
            this.version = version;
        }
    }
    
    [ClientMessage(ClientMessageType.PeerConnectRequest)]
    public class PeerConnectRequest {
        public long userid;
        /// <summary>
        /// Goes through IPEndPointSerializer, which calls Lidgren's own endpoint read and write.
        /// </summary>
        public IPEndPoint remote;

        public PeerConnectRequest() { }
        public PeerConnectRequest( long userid, IPEndPoint remote) {
            this.userid = userid;
            this.remote = remote;
        }
    }
    
    /// <summary>
    /// Has no fields, so TypeSerializer writes zero bytes for its body.
    /// </summary>
    [ClientMessage(ClientMessageType.AvatarRequest)]
    public class AvatarRequest {}
    
    /// <summary>
    /// Base for the lobby messages. Because lobbyId is a public field, it is serialized as part of
    /// every subclass.
    /// </summary>
    public class LobbyMessage {
        public int lobbyId;

        public LobbyMessage() {}
        public LobbyMessage(int lobbyId) {
            this.lobbyId = lobbyId;
        }
    }

    [ClientMessage(ClientMessageType.LobbyUserJoined)]
    public class LobbyUserJoinedMessage : LobbyMessage {
        /// <summary>
        /// Written by ListSerializer&lt;long&gt; as a variable-length count followed by one Int64
        /// per user.
        /// </summary>
        public List<long> users;

        public LobbyUserJoinedMessage() {}
        public LobbyUserJoinedMessage(int lobbyId, List<long> users) : base(lobbyId){
            this.users = users;
        }
    } 

    [ClientMessage(ClientMessageType.LobbyUserLeft)]
    public class LobbyUserLeftMessage : LobbyMessage {
        public long userid;
        public LobbyUserLeftMessage() {}
        public LobbyUserLeftMessage(int lobbyId, long userid) : base(lobbyId){
            this.userid = userid;
        }
    }

    [ClientMessage(ClientMessageType.LobbyDataUpdate)]
    public class LobbyDataUpdateMessage : LobbyMessage {
        /// <summary>
        /// LobbyDataPair must already have an entry in TypeSerializer's table when this type's
        /// serializer is built; otherwise building it throws NotImplementedException.
        /// </summary>
        public List<LobbyDataPair> data;
        
        public LobbyDataUpdateMessage() {}
        public LobbyDataUpdateMessage(int lobbyId, List<LobbyDataPair> data) : base(lobbyId){
            this.data = data;
        }
    }

    [ClientMessage(ClientMessageType.LobbyUserDataUpdate)]
    public class LobbyUserDataUpdateMessage : LobbyMessage {
        public long userid;
        public List<LobbyDataPair> data;

        public LobbyUserDataUpdateMessage() {}
        public LobbyUserDataUpdateMessage(int lobbyId, long userid, List<LobbyDataPair> data) : base(lobbyId) {
            this.userid = userid;
            this.data = data;
        }
    }
    
    [ClientMessage(ClientMessageType.LobbyChatMessage)]
    public class LobbyChatMessage : LobbyMessage {
        public long userid;
        public string message;

        public LobbyChatMessage() {}
        public LobbyChatMessage(int lobbyId, long userid, string message) : base(lobbyId) {
            this.userid = userid;
            this.message = message;
        }
    }
    
    /// <summary>
    /// Carries only the inherited lobbyId.
    /// </summary>
    [ClientMessage(ClientMessageType.LobbyClosed)]
    public class LobbyClosedMessage : LobbyMessage {
        public LobbyClosedMessage() {}
        public LobbyClosedMessage(int lobbyId) : base(lobbyId) {}
    }

    [ClientMessage(ClientMessageType.LobbyOwnerChange)]
    public class LobbyOwnerChangeMessage : LobbyMessage {
        public long ownerId;

        public LobbyOwnerChangeMessage() {}
        public LobbyOwnerChangeMessage(int lobbyId, long ownerId) : base(lobbyId) {
            this.ownerId = ownerId;
        }
    }
}
