/*
 * Two membership notices: Joined is 0, and Left is 1.
 */
namespace RelayServer.Messages

{
    public enum ServerMessage

    {

        Joined,

        Left

    }

}
