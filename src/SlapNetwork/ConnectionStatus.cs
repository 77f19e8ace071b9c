 

/*
 * Connection states valued 0 to 4; None is the default zero value.
 */
namespace SlapNetwork

{
    public enum ConnectionStatus

    {

        None,

        Connected,

        Disconnecting,

        Disconnected,

        Unknown,

    }

}
