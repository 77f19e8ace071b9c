// Stand-in for Steamworks.NET's ids, callback structs, enums and callback holders (the Steam client is not running
// here): the values and fields the game reads; callbacks and call results never fire.
namespace Steamworks
{
    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        public static explicit operator CSteamID(ulong value) => new CSteamID(value);

        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;

        public static bool operator !=(CSteamID x, CSteamID y) => !(x == y);

        public override bool Equals(object other) => other is CSteamID id && id == this;

        public override int GetHashCode() => m_SteamID.GetHashCode();

        public override string ToString() => m_SteamID.ToString();
    }

    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public static explicit operator AppId_t(uint value) => new AppId_t(value);

        public static bool operator ==(AppId_t x, AppId_t y) => x.m_AppId == y.m_AppId;

        public static bool operator !=(AppId_t x, AppId_t y) => !(x == y);

        public override bool Equals(object other) => other is AppId_t id && id == this;

        public override int GetHashCode() => m_AppId.GetHashCode();

        public override string ToString() => m_AppId.ToString();
    }

    public struct SteamAPICall_t
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t();
    }

    public enum EResult
    {
        k_EResultOK = 1
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypePublic = 2,
        k_ELobbyTypeInvisible = 3
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1
    }

    public enum EChatEntryType
    {
        k_EChatEntryTypeChatMsg = 1
    }

    public enum EP2PSend
    {
        k_EP2PSendUnreliable = 0,
        k_EP2PSendReliable = 2
    }

    public enum EP2PSessionError
    {
        k_EP2PSessionErrorNone = 0
    }

    public enum EOverlayToStoreFlag
    {
        k_EOverlayToStoreFlag_None = 0
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyInvite_t
    {
        public ulong m_ulSteamIDUser;
        public ulong m_ulSteamIDLobby;
        public ulong m_ulGameID;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_iChatID;
    }

    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    public struct P2PSessionConnectFail_t
    {
        public CSteamID m_steamIDRemote;
        public byte m_eP2PSessionError;
    }

    public struct P2PSessionState_t
    {
        public byte m_bConnectionActive;
        public byte m_bConnecting;
        public byte m_eP2PSessionError;
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        /// <summary>
        /// The function is dropped, so it never runs; Steamworks.NET registers it and calls it from
        /// SteamAPI.RunCallbacks.
        /// </summary>
        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>();
    }

    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        public static CallResult<T> Create(APIDispatchDelegate func) => new CallResult<T>();

        /// <summary>
        /// The handle is ignored and no result is ever delivered.
        /// </summary>
        public void Set(SteamAPICall_t hAPICall)
        {
        }
    }
}
