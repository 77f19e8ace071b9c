 

/*
 * Message types implicitly valued 0 to 11; Ping, Test and TransactionResponse hold 0, 1 and 2,
 * matching ServerMessageType.
 */
namespace SlapNetwork.Messages

{
    public enum ClientMessageType

    {

        Ping,

        Test,



        TransactionResponse,



        PeerConnectRequest,

        AvatarRequest,

        LobbyUserJoined,

        LobbyUserLeft,

        LobbyDataUpdate,

        LobbyUserDataUpdate,

        LobbyChatMessage,

        LobbyClosed,

        LobbyOwnerChange,

    }

}
