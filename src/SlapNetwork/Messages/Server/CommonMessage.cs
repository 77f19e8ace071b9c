/*
 * Three plain data classes: two server messages, each tagged with an attribute, that carry a
 * transaction id through ITransaction, and a response that wraps user data.
 */
namespace SlapNetwork.Messages.Server
{
	[ServerMessage(ServerMessageType.SetUserData)]
	public class SetUserDataMessage : ITransaction
	{
		public short transId;
        public UserData data;

        /// <summary>
        /// The property reads and writes the public transId field, so both refer to one value.
        /// </summary>
        public short TransId { get { return transId; } set { transId = value; } }
      
		/// <summary>
		/// Leaves data null and transId zero until they are set.
		/// </summary>
		public SetUserDataMessage() {}
		public SetUserDataMessage(UserData data) {
			this.data = data;
		}
	}

    public class GetUserDataResponse
    {
        public UserData data;

        public GetUserDataResponse() { }
        public GetUserDataResponse(UserData data) { this.data = data; }
    }

    [ServerMessage(ServerMessageType.LeaveLobby)]
    public class LeaveLobbyMessage : ITransaction
    {
        public short transId;
        public int id;

        public short TransId { get { return transId; } set { transId = value; } }

        public LeaveLobbyMessage() { }
        public LeaveLobbyMessage(int id) { this.id = id; }
    }
}
