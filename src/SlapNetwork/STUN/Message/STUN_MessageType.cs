 

/*
 * STUN message type codes; each response adds 0x0100 to its request, and each error response adds
 * 0x0110, e.g. 0x0001 becomes 0x0101 and 0x0111.
 */
namespace SlapNetwork.STUN.Message

{
    public enum STUN_MessageType

    {

        // STUN

        BindingRequest = 0x0001,

        BindingResponse = 0x0101,

        BindingErrorResponse = 0x0111,

        SharedSecretRequest = 0x0002,

        SharedSecretResponse = 0x0102,

        SharedSecretErrorResponse = 0x0112,

    }

}
