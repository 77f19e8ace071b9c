namespace RelayServer.Client
{
	/// <summary>
	/// What a RelayClient raises: data passed on by the relay, and the arrival and departure of
	/// another client with the same token.
	/// </summary>
	public class DataMessage
	{
		public byte[] data;

		public DataMessage(byte[] data)
		{
			this.data = data;
		}
	}

	public class JoinMessage
	{
		public long userid;
		public int id;

		public JoinMessage(long userid, int id)
		{
			this.userid = userid;
			this.id = id;
		}
	}

	public class LeaveMessage
	{
		public long userid;

		public LeaveMessage(long userid)
		{
			this.userid = userid;
		}
	}
}
