/*
 * Request kinds implicitly numbered in declaration order, from Ping (0) to RequestRelayConnection
 * (23), 24 in all. Inserting a member mid-list shifts every later value.
 */
namespace SlapNetwork.Messages

{
    public enum ServerMessageType

    {

        Ping,

        Test,

        TransactionResponse,

        InitUser,

        SetUserData,

        GetUserData,

        RequestPeerConnection,

        RequestAvatar,

        RequestUsername,

        StartLobby,

        LeaveLobby,

        ListLobbies,

        JoinLobby,

        SetLobbyData,

        SetLobbyUserData,

        SetLobbyMaxUsers,

        SetLobbyPassword,

        LobbyChatMessage,

        GetFullLobbyData,

        SetLobbyFlags,

        RequestUserid,

        DeleteUser,

        VerifyUser,

        /// <summary>
        /// Last member, value 23; appending new members after it keeps earlier values unchanged.
        /// </summary>
        RequestRelayConnection,

    }

}
