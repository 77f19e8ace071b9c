using System;
using Quatevik.Async;
using SlapNetwork;

namespace P2PTest
{
    /// <summary>
    /// The P2P test connects to no server, so it has no server address and no login.
    /// </summary>
    partial class DummyPlatform
    {
        public Job<ServerAddress> GetServerAddress()
        {
            return Job<ServerAddress>.Rejected(new NotSupportedException("The P2P test has no server"));
        }

        public Job<ILoginToken> GetLoginToken()
        {
            return Job<ILoginToken>.Rejected(new NotSupportedException("The P2P test has no login"));
        }

        public Job<string> GetUsername()
        {
            return Job<string>.Resolved(PlatformName);
        }

        public Job<TextureData> GetAvatar()
        {
            return Job<TextureData>.Resolved(null);
        }

        public Job<string> GetPlatformId()
        {
            return Job<string>.Resolved(PlatformName);
        }
    }
}
