/*
 * Plain value types passed between lobby callers: creation settings, a lobby's id and flag byte, a
 * join password, a chat line with its sender, and the comparison and distance enums nested in
 * LobbySearchParams. Each constructor only copies its arguments into public fields, with no checks
 * on their values.
 */
using System;

namespace SlapNetwork
{
    public struct LobbyStartParams
    {
        public short maxMembers;
        public string password;
        public LobbyFlags flags;

        /// <summary>
        /// flags defaults to LobbyFlags.None, so a caller passing only maxMembers and password sets
        /// no flags.
        /// </summary>
        public LobbyStartParams(short maxMembers, string password, LobbyFlags flags = LobbyFlags.None)
        {
            this.maxMembers = maxMembers;
            this.password = password;
            this.flags = flags;
        }
    }

    public struct LobbyData
    {
        public int id;
        /// <summary>
        /// Held as a raw byte rather than as LobbyFlags, so callers cast it themselves.
        /// </summary>
        public byte flags;

        public LobbyData(int id, byte flags)
        {
            this.id = id;
            this.flags = flags;
        }
    }

    public struct LobbyJoinParams
    {
        public string password;

        public LobbyJoinParams(string password)
        {
            this.password = password;
        }
    }
    public struct LobbyChat
    {
        public IUser sender;
        public string message;
        public LobbyChat(IUser sender, string message)
        {
            this.sender = sender;
            this.message = message;
        }
    }

    public class LobbySearchParams
    {
        public enum StringComparison
        {
            Equal,
            NotEqual,
        }

        public enum NumComparison
        {
            Equal,
            NotEqual,
            Less,
            LessEqual,
            Greater,
            GreaterEqual,
        }

        public enum DistanceMode
        {
            Default,
            Close,
            Far,
            Global
        }
    }
}
