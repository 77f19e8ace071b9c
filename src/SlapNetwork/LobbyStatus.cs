 

/*
 * Lobby state: Active is 0 and the default, and Closed is 1.
 */
namespace SlapNetwork

{
    public enum LobbyStatus

    {

        Active,

        Closed

    }

}
