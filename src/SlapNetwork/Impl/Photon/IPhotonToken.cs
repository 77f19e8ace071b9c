/*
 * Login token that can also fill Photon AuthenticationValues.
 */
using Photon.Realtime;



namespace SlapNetwork.Impl.Photon

{

    public interface IPhotonToken : ILoginToken

    {

        void SetupAuthValue(AuthenticationValues values);

    }

}
