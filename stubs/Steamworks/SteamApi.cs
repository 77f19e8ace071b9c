// Stand-in for Steamworks.NET's API classes (the Steam client is not running here): every call answers as Steam does
// when it is not running or not initialised: false, 0, "", invalid ids and call handles; nothing is ever owned.
using System.Text;

namespace Steamworks
{
    public delegate void SteamAPIWarningMessageHook_t(int nSeverity, StringBuilder pchDebugText);

    public static class SteamAPI
    {
        public static bool Init() => false;

        public static bool IsSteamRunning() => false;

        /// <summary>
        /// Dispatches nothing here; in Steamworks.NET this runs pending callbacks and call results.
        /// </summary>
        public static void RunCallbacks()
        {
        }

        public static void Shutdown()
        {
        }
    }

    public static class SteamClient
    {
        public static void SetWarningMessageHook(SteamAPIWarningMessageHook_t pFunction)
        {
        }
    }

    // Local checks of this build (struct packing, library versions): they pass.
    public static class Packsize
    {
        public static bool Test() => true;
    }

    public static class DllCheck
    {
        public static bool Test() => true;
    }

    /// <summary>
    /// Every method below answers with a fixed value here, while Steamworks.NET throws
    /// InvalidOperationException from such calls when Steam has not been initialised.
    /// </summary>
    public static class SteamApps
    {
        public static CSteamID GetAppOwner() => CSteamID.Nil;

        public static bool BIsAppInstalled(AppId_t appID) => false;

        public static bool BIsDlcInstalled(AppId_t appID) => false;

        public static int GetDLCCount() => 0;

        public static bool BGetDLCDataByIndex(int iDLC, out AppId_t pAppID, out bool pbAvailable, out string pchName, int cchNameBufferSize)
        {
            pAppID = default;
            pbAvailable = false;
            pchName = "";
            return false;
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => CSteamID.Nil;
    }

    public static class SteamUtils
    {
        public static string GetIPCountry() => "";
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => "";

        public static string GetFriendPersonaName(CSteamID steamIDFriend) => "";

        /// <summary>
        /// No overlay opens here, for this or for the store call below.
        /// </summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
        }

        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
        }
    }

    public static class SteamUserStats
    {
        public static bool GetStat(string pchName, out int pData)
        {
            pData = 0;
            return false;
        }

        public static bool GetStat(string pchName, out float pData)
        {
            pData = 0;
            return false;
        }

        public static bool SetStat(string pchName, int nData) => false;

        public static bool SetStat(string pchName, float fData) => false;

        public static bool StoreStats() => false;

        public static bool SetAchievement(string pchName) => false;

        public static bool ClearAchievement(string pchName) => false;
    }

    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => SteamAPICall_t.Invalid;

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => SteamAPICall_t.Invalid;

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => "";

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => false;

        public static int GetLobbyDataCount(CSteamID steamIDLobby) => 0;

        public static bool GetLobbyDataByIndex(CSteamID steamIDLobby, int iLobbyData, out string pchKey, int cchKeyBufferSize, out string pchValue, int cchValueBufferSize)
        {
            pchKey = "";
            pchValue = "";
            return false;
        }

        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) => "";

        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => CSteamID.Nil;

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) => CSteamID.Nil;

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => 0;

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers) => false;

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable) => false;

        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType) => false;

        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody) => false;

        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            pSteamIDUser = CSteamID.Nil;
            peChatEntryType = default;
            return 0;
        }
    }

    public static class SteamNetworking
    {
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType) => false;

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize)
        {
            pcubMsgSize = 0;
            return false;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote)
        {
            pcubMsgSize = 0;
            psteamIDRemote = CSteamID.Nil;
            return false;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) => false;

        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote) => false;

        public static bool GetP2PSessionState(CSteamID steamIDRemote, out P2PSessionState_t pConnectionState)
        {
            pConnectionState = default;
            return false;
        }
    }
}

// Stand-in for Steamworks.NET's sample SteamManager: Steam is never initialised here.
public static class SteamManager
{
    public static bool Initialized => false;
}
