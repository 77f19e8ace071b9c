/*
 * Explicit values 0 to 2 for Initiated, PeerInitiated and AlreadySent.
 */
namespace SlapNetwork.Messages

{
    public enum PeerConnectResult

    {

        Initiated = 0,

        PeerInitiated = 1,

        AlreadySent = 2

    }

}
