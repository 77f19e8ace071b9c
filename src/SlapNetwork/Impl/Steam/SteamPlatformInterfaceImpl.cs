/*
 * Supplies Steam identity data to the networking layer. User id, username, avatar and country come
 * from the running Steam client, and the server address comes from an endpoint getter built in the
 * constructor. Access tokens and login tokens throw NotSupportedException on this platform.
 */
using System;
using Quatevik.Async;
using UnityEngine;

namespace SlapNetwork.Impl.Steam
{
    public class SteamPlatformInterfaceImpl : IPlatformInterface
    {
        public string PlatformName { get { return "steam"; } }
        public bool AllowThreading { get; private set; }

        private ServerEndpointGetter serverEndpoint;

        public SteamPlatformInterfaceImpl(bool threaded)
        {
            serverEndpoint = new ServerEndpointGetter("http://gamestudio.example/api/serverinfo/info", PlatformName, "127.0.0.1", 6060, null);
            AllowThreading = threaded;
        }
        public Job<string> GetAccessToken()
        {
            throw new NotSupportedException();
        }

        public Job<TextureData> GetAvatar()
        {
            return UserLookup.GetUser(Steamworks.SteamUser.GetSteamID()).GetAvatar();
        }
        
		public string GetCountryCode()
		{
			return Steamworks.SteamUtils.GetIPCountry();
        }
        
        public Job<ServerAddress> GetServerAddress()
        {
            return serverEndpoint.GetEndpoint();
        }
        
        public string GetUserid()
        {
            var id = Steamworks.SteamUser.GetSteamID();
            // Formats the 64-bit id as unpadded uppercase hex. Example: id 255 gives "FF", so
            // GetPlatformId returns "steam:FF".
            return id.m_SteamID.ToString("X");
        }
        
        public Job<string> GetUsername()
        {
            return UserLookup.GetUser(Steamworks.SteamUser.GetSteamID()).GetUsername();
        }

        public Job<string> GetPlatformId()
        {
            return Job<string>.Resolved(PlatformName + ":" + GetUserid());
        }
        
        public Job<ILoginToken> GetLoginToken() 
        {
            throw new NotSupportedException();
        }

		public string FilterUserString(string str)
		{
			// Returns the input unchanged; no filtering is applied here.
			return str;
		}
    }
}
