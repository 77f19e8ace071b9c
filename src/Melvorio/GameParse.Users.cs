// The game's parsing helpers, online part: a user travels in a FastOutStream as its UserId and is
// looked up again through the current network. No user is written as an empty id and read back as null.
using SlapNetwork;

namespace Melvorio
{
    public static partial class GameParse
    {
        public static void WriteUser(FastOutStream stream, IUser user)
        {
            stream.WriteUtf8(user == null ? string.Empty : user.UserId);
        }

        public static IUser ReadUser(FastInStream stream)
        {
            string id = stream.ReadUtf8();
            INetwork network = SlapNet.GetNetwork();
            return id.Length == 0 || network == null ? null : network.GetUserForId(id);
        }
    }
}
