using Quatevik.Async;

 

namespace SlapNetwork

{
    // contains information about the local unique user on the platform

    // PSN = <PSN-ID>

    // P2P = Some string unique to this computer, stored locally...

    public interface IPlatformInterface

    {

        string PlatformName

        {

            get;

        }



        /// <summary>

        /// Host, port to connect to, including country code meta tags...

        /// </summary>

        Job<ServerAddress> GetServerAddress();



        /// <summary>
        /// Login token for the backend; see ILoginToken.
        /// </summary>
        Job<ILoginToken> GetLoginToken();



        Job<string> GetUsername();



        Job<TextureData> GetAvatar();



        Job<string> GetPlatformId();



        /// <summary>

        /// Does the framework allow processing of messages on a thread separate from

        /// the main thread...?

        /// </summary>

        bool AllowThreading

        {

            get;

        }



        string GetCountryCode();



        /// <summary>
        /// Passes user-entered text through the platform's filter.
        /// </summary>
        string FilterUserString(string str);

    }

}
