/*
 * Hail kinds: User is 0, and FileTransfer is 1.
 */
using Lidgren.Network;




 

namespace SlapNetwork.Messages

{
    public enum ClientHailType

    {

        User,

        FileTransfer

    }

}
