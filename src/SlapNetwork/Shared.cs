/*
 * Shared result and error types. NetworkResult pairs a success flag with a ResponseCode and text,
 * and UserException keeps a user-facing message apart from the technical one. Two structs carry
 * region and invitation details.
 */
using System;
using Quatevik.Async;
namespace SlapNetwork
{
    public struct NetworkResult
    {
        /// <summary>
        /// Builds a fresh value on each access, with code OK and message "ok".
        /// </summary>
        public static NetworkResult OK { get { return new NetworkResult(true, ResponseCode.OK, "ok"); } }
        public bool success;
        public ResponseCode code;
        public string message;

        public NetworkResult(bool success, ResponseCode code, string message)
        {
            this.success = success;
            this.code = code;
            this.message = message;
        }
    }
    public class UserException : Exception
    {
        public string UserMessage { get; private set; }
        /// <summary>
        /// The base message appends the user message in parentheses: ("timeout", "Try again") gives
        /// "timeout (Try again)". UserMessage keeps the second part alone.
        /// </summary>
        public UserException(string msg, string userMsg) : base(msg + " (" + userMsg + ")")
        {
            UserMessage = userMsg;
        }
    }

    public struct RegionData
    {
        public string name;
        public string token;

        public RegionData(string name, string token)
        {
            this.name = name;
            this.token = token;
        }
    }

    public struct InvitationData
    {
        public IUser user;
        public ILobbyId lobby;
        public string username;
        public string region;

        public InvitationData(IUser user, ILobbyId lobby, string username, string region)
        {
            this.user = user;
            this.lobby = lobby;
            this.username = username;
            this.region = region;
        }
    }
}
