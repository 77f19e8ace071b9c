/*
 * Byte-backed, valued 1 to 3; the default zero matches no member.
 */
namespace SlapNetwork.Impl.Photon

{
    public enum TransactionType : byte

    {

        RequestUserdata = 1,

        RequestPlatformId = 2,

        RequestPeerConnection = 3,

    }

}
