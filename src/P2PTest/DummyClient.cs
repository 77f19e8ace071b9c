/*
 * Implements IClient and IUser with no backend behind them. DummyClient always reports itself as
 * connected and returns the user it was built with. Every server call returns a rejected Job
 * carrying NotSupportedException, while DummyUser answers each of its queries at once from its id.
 */
using System;
using System.Collections.Generic;
using Quatevik.Async;
using SlapNetwork;

namespace P2PTest
{
    /// <summary>
    /// A client of DummyNetwork: it has a user and no server, so every service call fails.
    /// </summary>
    class DummyClient : IClient
    {
        public DummyClient(IUser user)
        {
            User = user;
        }

        public IUser User { get; private set; }

        /// <summary>
        /// Reports Connected even though every call fails, so a caller that only checks the status
        /// never sees the failure.
        /// </summary>
        public ConnectionStatus ConnectionStatus { get { return ConnectionStatus.Connected; } }

        /// <summary>
        /// Makes a new rejected Job on every call, so nothing is shared between callers.
        /// </summary>
        static Job<T> NoServer<T>()
        {
            return Job<T>.Rejected(new NotSupportedException("The P2P test client has no server"));
        }

        public void SendTestMessage(string msg)
        {
        }

        public Job<NetworkResult> SetUserData(UserData data) { return NoServer<NetworkResult>(); }

        public Job<UserData> GetUserData(UserDataRequest request) { return NoServer<UserData>(); }

        public Job<ILobby> StartLobby(LobbyStartParams args) { return NoServer<ILobby>(); }

        public Job<ILobby> JoinLobby(ILobbyId id, LobbyJoinParams args) { return NoServer<ILobby>(); }

        public Job<List<LobbyListResult>> ListLobbies(ILobbySearchParams args) { return NoServer<List<LobbyListResult>>(); }

        /// <summary>
        /// Unlike the other calls, this one throws straight away instead of returning a rejected
        /// Job, so callers have to catch the exception.
        /// </summary>
        public ILobbySearchParams CreateLobbySearchParams()
        {
            throw new NotSupportedException("The P2P test client has no lobbies");
        }

        public Job<IPeerConnection> RequestConnection(IUser toUser) { return NoServer<IPeerConnection>(); }

        public void Disconnect()
        {
        }

        public Job<NetworkResult> Delete() { return NoServer<NetworkResult>(); }

        public bool CurrentRegion(out RegionData region)
        {
            // No region is known, so the out value is left at its default and false tells the
            // caller to ignore it.
            region = default(RegionData);
            return false;
        }
    }

    /// <summary>
    /// A user known only by its id, which is also its name.
    /// </summary>
    class DummyUser : IUser
    {
        public DummyUser(string id)
        {
            UserId = id;
        }

        public string UserId { get; private set; }

        /// <summary>
        /// The avatar resolves to null, so callers must cope with a missing texture.
        /// </summary>
        public Job<TextureData> GetAvatar() { return Job<TextureData>.Resolved(null); }

        public Job<string> GetUsername() { return Job<string>.Resolved(UserId); }

        public Job<string> GetFullUserId() { return Job<string>.Resolved(UserId); }

        public Job<UserData> GetUserData(UserDataRequest request) { return Job<UserData>.Resolved(new UserData()); }
    }
}
