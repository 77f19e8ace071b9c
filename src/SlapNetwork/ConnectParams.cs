 

/*
 * Settings passed to INetwork.Connect, holding only a regionToken string.
 */
namespace SlapNetwork

{
    public struct ConnectParams

    {

        public string regionToken;

    }

}
