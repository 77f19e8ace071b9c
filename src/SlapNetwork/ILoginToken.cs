 

namespace SlapNetwork

{
    /// <summary>

    /// Base data, which is sent the login authenticator server, which resolves

    /// user id and and username for possibly multiple platforms.

    /// 

    /// A platform interface serializes a generic token to use in backend interactions,

    /// which is then passed to the master authenticator service here.

    /// </summary>

    public interface ILoginToken

    {

        string Userid

        {

            get;

        }



        /// <summary>
        /// The serialized platform credential sent to the authenticator.
        /// </summary>
        string Token

        {

            get;

        }



        string Username

        {

            get;

        }



        string Platform

        {

            get;

        }



        /// <summary>
        /// Drops this token once it is no longer needed.
        /// </summary>
        void Discard();

    }

}
