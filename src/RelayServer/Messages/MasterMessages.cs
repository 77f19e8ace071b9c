 

/*
 * Master message kinds, implicitly valued 0 (Info) to 3 (Verify).
 */
namespace RelayServer.Messages

{
    public enum MasterMessages

    {

        Info,

        RequestConn,

        RequestResponse,

        Verify

    }

}
