/*
 * Data classes for server messages and their replies, each serialized field by field by
 * TypeSerializer in the order reflection returns. Request types implementing ITransaction carry a
 * public short transId that is serialized like any field, while the TransId property over it is
 * not. Crypted and Version attributes make TypeSerializer wrap field serializers, so encryption or
 * inclusion depends on the MessageMeta version of the connection. Fields typed as other message
 * classes need those classes registered with TypeSerializer before the outer type's serializer is
 * created.
 */
using System;
using System.Net;
using System.Collections.Generic;

namespace SlapNetwork.Messages.Server {
    /// <summary>
    /// Has no Crypted attribute, so the key, IV, secret and signature arrays go through the plain
    /// byte[] serializer without encryption.
    /// </summary>
    public class ServerHail {
        public int version;
        public byte[] publicKey;
        public byte[] iv;
        public byte[] secret;
        public byte[] signature;

        public ServerHail() { }
        /// <summary>
        /// sa is stored as secret and sb as signature.
        /// </summary>
        public ServerHail(int version, byte[] pk, byte[] iv, byte[] sa, byte[] sb) {
            this.version = version;
            this.publicKey = pk;
            this.iv = iv;
            this.secret = sa;
            this.signature = sb;
        }
    }
    
    #region General

    [ServerMessage(ServerMessageType.Test)]
    public class TestMessage {
        public string msg;

        public TestMessage() { }
        public TestMessage(string msg) {
            this.msg = msg;
        }
    }
    #endregion

    /// <summary>
    /// At MessageMeta version 3 or above, CryptedSerializer encrypts the whole class as one block,
    /// transId included, and throws SerializeException if the meta has no cryptor. At version 2 or
    /// below, the fields are written directly.
    /// </summary>
    [ServerMessage(ServerMessageType.InitUser)]
    [Crypted(3, Int32.MaxValue)]
    public class InitUserMessage : ITransaction {
        public short transId;
        public string userid;
        public string username;
        public string token;
        public IPEndPoint ip;
        /// <summary>
        /// Its VersionSerializer wrapper gets the range 4 to Int32.MaxValue. That wrapper sits
        /// inside the class-level encrypted block, so at version 4 the field is both version-gated
        /// and encrypted.
        /// </summary>
        [Version(4, Int32.MaxValue)]
        public string platform;

        /// <summary>
        /// A property, so reflection skips it; the transId field behind it is what gets serialized.
        /// </summary>
        public short TransId { get {return transId;} set {transId = value;}}

        public InitUserMessage() {}
        public InitUserMessage(string userid, string username, string token, IPEndPoint ip, string platform) {
            this.userid = userid;
            this.username = username;
            this.token = token;
            this.ip = ip;
            this.platform = platform;
        }
    }
    
    /// <summary>
    /// Encryption starts at version 4, one above InitUserMessage. At version 3 the request is
    /// therefore encrypted while this reply is written in the clear.
    /// </summary>
    [Crypted(4, Int32.MaxValue)]
    public class InitUserResponse {
        public long userid;
        [Version(4, Int32.MaxValue)]
        public string storedUserid;

        public InitUserResponse() {}
        public InitUserResponse(long userid, string storedUserid) {
            this.userid = userid;
            this.storedUserid = storedUserid;
        }
    }
    
    [ServerMessage(ServerMessageType.GetUserData)]
    public class GetUserDataMessage : ITransaction {
        public short transId;
        public long userid;
        /// <summary>
        /// UserDataRequest needs a registered serializer before this class's serializer is built,
        /// or building throws NotImplementedException.
        /// </summary>
        public UserDataRequest request;

        public short TransId { get {return transId;} set {transId = value;}}

        public GetUserDataMessage() {}
        public GetUserDataMessage(long userid, UserDataRequest request) {
            this.userid = userid;
            this.request = request;
        }
    }

    #region RequestPeerConnection
    [ServerMessage(ServerMessageType.RequestPeerConnection)]
    public class RequestPeerConnectionMessage : ITransaction {
        public short transId;
        public long peerId;
        public string token; 

        public short TransId { get {return transId;} set {transId = value;}}

        public RequestPeerConnectionMessage() {}
        public RequestPeerConnectionMessage(long peerId, string token) {
            this.peerId = peerId;
            this.token = token;
        }
    }

    /// <summary>
    /// Holds a PeerConnectResult cast to byte, so only values 0 to 255 round-trip; ResultCode casts
    /// it back.
    /// </summary>
    public class RequestPeerConnectionResponse {
        public byte result;
        public IPEndPoint remote;

        public PeerConnectResult ResultCode { get { return (PeerConnectResult)result;} }

        public RequestPeerConnectionResponse() { }
        public RequestPeerConnectionResponse(PeerConnectResult result, IPEndPoint remote) {
            this.result = (byte)result;
            this.remote = remote;
        }
    }
    
    /// <summary>
    /// Only public fields, so it serializes like a message body: one Int64 and one IPEndPoint.
    /// </summary>
    public class PeerConnectionToken {
        public long initer;
        public IPEndPoint remote;

        public PeerConnectionToken(){}
        public PeerConnectionToken(long initer, IPEndPoint remote) {
            this.initer = initer;
            this.remote = remote;
        }
    }

    #endregion

    #region Avatar
    /// <summary>
    /// Not an ITransaction, so no transId is serialized with it.
    /// </summary>
    [ServerMessage(ServerMessageType.RequestAvatar)]
    public class AvatarRequestMessage {
        public long userid;

        public AvatarRequestMessage() {}
        public AvatarRequestMessage(long userid) {
            this.userid = userid;
        }
    }

    [ServerMessage(ServerMessageType.RequestUsername)]
    public class UsernameRequestMessage : ITransaction {
        public short transId;
        public long userid;

        public short TransId { get { return transId; } set { transId = value;} }
        public UsernameRequestMessage() {}
        public UsernameRequestMessage(long userid) {
            this.userid = userid;
        }
    }
    
    public class UsernameRequestResponse {
        public string username;

        public UsernameRequestResponse() {}

        public UsernameRequestResponse(string username) {
            this.username = username;
        }
    }

    [ServerMessage(ServerMessageType.RequestUserid)]
    public class UseridRequestMessage : ITransaction {
        public short transId;
        public long userId;

        public short TransId { get { return transId; } set { transId = value;} }

        public UseridRequestMessage() { }
        public UseridRequestMessage(long userid) {
            this.userId = userid;
        }
    }
    /// <summary>
    /// The reply carries the id as a string, while UseridRequestMessage sends it as a long.
    /// </summary>
    public class UseridRequestResponse {
        public string userid;

        public UseridRequestResponse() {}

        public UseridRequestResponse(string userid) {
            this.userid = userid;
        }
    }
    #endregion

    /// <summary>
    /// maxMembers is a short here, while SetLobbyMaxUsersMessage sends its newNumber as an int.
    /// </summary>
    [ServerMessage(ServerMessageType.StartLobby)]
    public class StartLobbyMessage : ITransaction {
        public short transId;
        public short maxMembers;
        public string password;
        /// <summary>
        /// flags and flagsMask each go through the byte serializer as a single byte.
        /// </summary>
        public byte flags;
        public byte flagsMask;

        public short TransId { get {return transId;} set {transId = value;}}
        public StartLobbyMessage() {}
        public StartLobbyMessage(short maxMembers, string password, byte flags, byte flagsMask) {
            this.maxMembers = maxMembers;
            this.password = password;
            this.flags = flags;
            this.flagsMask = flagsMask;
        }
    }

    public class StartLobbyResponse {
        public int lobbyId;

        public StartLobbyResponse() {}
        public StartLobbyResponse(int lobbyId) {
            this.lobbyId = lobbyId;
        }
    }

    [ServerMessage(ServerMessageType.ListLobbies)]
    public class ListLobbiesMessage : ITransaction {
        public short transId;
        /// <summary>
        /// SlapLobbySearchParams from the Impl namespace must be registered with TypeSerializer
        /// before this class's serializer is built.
        /// </summary>
        public Impl.SlapLobbySearchParams args;

        public short TransId { get {return transId;} set {transId = value;}}

        public ListLobbiesMessage() {}
        public ListLobbiesMessage(Impl.SlapLobbySearchParams args) {
            this.args = args;
        }
    }

    public class ListLobbiesReponse {
        /// <summary>
        /// Resolves to the ListSerializer&lt;LobbyData&gt; that RegisterSerializer adds when
        /// LobbyData's TypeSerializer is created. On read, a negative count, or one above the bits
        /// left, throws SerializeException.
        /// </summary>
        public List<LobbyData> data;

        public ListLobbiesReponse() {}
        public ListLobbiesReponse(List<LobbyData> data) {
            this.data = data;
        }
    }
    
    [ServerMessage(ServerMessageType.JoinLobby)]
    public class JoinLobbyMessage : ITransaction {
        public short transId;

        public int lobbyId;
        public string password;

        public short TransId { get {return transId;} set {transId = value;}}

        public JoinLobbyMessage() {}
        public JoinLobbyMessage(int lobbyId, string password) {
            this.lobbyId = lobbyId;
            this.password = password;
        }
    }

    public class JoinLobbyResponse {
        public int lobbyId;
        public long ownerId;

        public JoinLobbyResponse() {}

        public JoinLobbyResponse(int lobbyId, long ownerId) {
            this.lobbyId = lobbyId;
            this.ownerId = ownerId;
        }
    }

    /// <summary>
    /// Not an ITransaction, so no transId travels with it.
    /// </summary>
    [ServerMessage(ServerMessageType.SetLobbyData)]
    public class SetLobbyDataMessage {
        public int lobbyId;
        public List<LobbyDataPair> data;

        public SetLobbyDataMessage() { }

        public SetLobbyDataMessage(int lobbyId, List<LobbyDataPair> data) {
            this.lobbyId = lobbyId;
            this.data = data;
        }
    }

    /// <summary>
    /// Same fields as SetLobbyDataMessage; only the class and its ServerMessage attribute differ.
    /// </summary>
    [ServerMessage(ServerMessageType.SetLobbyUserData)]
    public class SetLobbyUserDataMessage {
        public int lobbyId;
        public List<LobbyDataPair> data;

        public SetLobbyUserDataMessage() { }

        public SetLobbyUserDataMessage(int lobbyId, List<LobbyDataPair> data) {
            this.lobbyId = lobbyId;
            this.data = data;
        }
    }

    [ServerMessage(ServerMessageType.SetLobbyMaxUsers)]
    public class SetLobbyMaxUsersMessage : ITransaction {
        public short transId;

        public int lobbyId;
        public int newNumber;

        public short TransId { get {return transId;} set {transId = value;}}

        public SetLobbyMaxUsersMessage() { }

        public SetLobbyMaxUsersMessage(int lobbyId, int newNumber) {
            this.lobbyId = lobbyId;
            this.newNumber = newNumber;
        }
    }

    [ServerMessage(ServerMessageType.SetLobbyPassword)]
    public class SetLobbyPasswordMessage : ITransaction {
        public short transId;

        public int lobbyId;
        public string newPassword;

        public short TransId { get {return transId;} set {transId = value;}}

        public SetLobbyPasswordMessage() { }

        public SetLobbyPasswordMessage(int lobbyId, string newPassword) {
            this.lobbyId = lobbyId;
            this.newPassword = newPassword;
        }
    }

    /// <summary>
    /// Unlike the same-named class in SlapNetwork.Messages.Client, this one has no userid field.
    /// </summary>
    [ServerMessage(ServerMessageType.LobbyChatMessage)]
    public class LobbyChatMessage {
        public int lobbyId;
        public string message;

        public LobbyChatMessage() { }
        public LobbyChatMessage(int lobbyId, string message) {
            this.lobbyId = lobbyId;
            this.message = message;
        }
    }

    [ServerMessage(ServerMessageType.GetFullLobbyData)]
    public class GetFullLobbyDataMessage : ITransaction {
        public short transId;
        public int lobbyId;

        public short TransId { get {return transId;} set {transId = value;}}

        public GetFullLobbyDataMessage() { }
        public GetFullLobbyDataMessage(int lobbyId) {
            this.lobbyId = lobbyId;
        }
    }

    /// <summary>
    /// SendLobbyExtData must be registered with TypeSerializer before this class's serializer is
    /// built.
    /// </summary>
    public class GetFullLobbyDataResponse {
        public int lobbyId;
        public SendLobbyExtData data;

        public GetFullLobbyDataResponse() { }
        public GetFullLobbyDataResponse(int lobbyId, SendLobbyExtData data) {
            this.lobbyId = lobbyId;
            this.data = data;
        }
    }

    [ServerMessage(ServerMessageType.SetLobbyFlags)]
    public class SetLobbyFlagsMessage : ITransaction {
        public short transId;
        public int lobbyId;
        /// <summary>
        /// flags and flagsMask each travel as a single byte.
        /// </summary>
        public byte flags;
        public byte flagsMask;

        public short TransId { get {return transId;} set {transId = value;}}

        public SetLobbyFlagsMessage() { }
        public SetLobbyFlagsMessage(int lobbyId, byte flags, byte flagsMask) {
            this.lobbyId = lobbyId;
            this.flags = flags;
            this.flagsMask = flagsMask;
        }
    }

    [ServerMessage(ServerMessageType.DeleteUser)]
    public class DeleteUserMessage : ITransaction {
        public short transId;
        public string token;

        public short TransId { get {return transId;} set {transId = value;} }

        public DeleteUserMessage() {}
        public DeleteUserMessage(string token) {
            this.token = token;
        }
    }

    /// <summary>
    /// Neither this class nor VerifyUserMessage is marked Crypted, so their byte arrays are written
    /// without encryption.
    /// </summary>
    public class VerifyUserResponse {
        public byte[] response;

        public VerifyUserResponse() { }
        public VerifyUserResponse(byte[] response) {
            this.response = response;
        }
    }

    [ServerMessage(ServerMessageType.VerifyUser)]
    public class VerifyUserMessage : ITransaction {
        public short transId;

        public byte[] response;
        public byte[] secret;

        public short TransId { get {return transId;} set {transId = value;}}

        public VerifyUserMessage() { }
        /// <summary>
        /// s is stored as secret.
        /// </summary>
        public VerifyUserMessage(byte[] response, byte[] s) {
            this.response = response;
            secret = s;
        }
    }
    [ServerMessage(ServerMessageType.RequestRelayConnection)]
    public class RequestRelayMessage : ITransaction {
        public short transId;

        public long userid;

        public short TransId { get {return transId;} set {transId = value;}}
        public RequestRelayMessage() {}
        public RequestRelayMessage(long userid) {
            this.userid = userid;
        }
    }
    /// <summary>
    /// Reply with no transId field, carrying the target endpoint and a string token.
    /// </summary>
    public class RequestRelayResponse {
        public IPEndPoint target;
        public string token;

        public RequestRelayResponse() { }
        public RequestRelayResponse(IPEndPoint target, string token) {
            this.target = target;
            this.token = token;
        }
    }
}
