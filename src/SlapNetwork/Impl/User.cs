using Quatevik.Async;

namespace SlapNetwork.Impl
{
    /// <summary>
    /// A user of the master server, known by its numeric id. Name, avatar, full id and data are
    /// asked of the network when wanted.
    /// </summary>
    public class User : IUser
    {
        Network network;

        public User(long id, Network network)
        {
            RealUserId = id;
            UserId = id.ToString();
            this.network = network;
        }

        public long RealUserId { get; private set; }

        public string UserId { get; private set; }

        public Job<TextureData> GetAvatar()
        {
            return network.RequestAvatar(RealUserId);
        }

        public Job<string> GetUsername()
        {
            return network.RequestUsername(RealUserId);
        }

        public Job<string> GetFullUserId()
        {
            return network.RequestFullUserId(RealUserId);
        }

        public Job<UserData> GetUserData(UserDataRequest request)
        {
            return network.RequestUserData(RealUserId, request);
        }
    }

    /// <summary>
    /// One User per id and network, kept in Network.Userlookup, so users compare by reference.
    /// </summary>
    public static class UserLookup
    {
        public static User GetUser(long id, Network network)
        {
            lock (network.Userlookup)
            {
                User user;
                if (!network.Userlookup.TryGetValue(id, out user))
                {
                    network.Userlookup[id] = user = new User(id, network);
                }
                return user;
            }
        }
    }
}
