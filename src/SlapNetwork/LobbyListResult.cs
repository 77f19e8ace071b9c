/*
 * Holds one lobby listing entry: its ILobbyId and a Flags value, either None or IsOwner.
 */
using System;

namespace SlapNetwork
{
	public struct LobbyListResult
	{
		public enum Flags
		{
			None = 0,
			IsOwner = 1
		}

		public ILobbyId lobbyId;
		public Flags flags;

		public LobbyListResult(ILobbyId lobbyId, Flags flags)
		{
			this.lobbyId = lobbyId;
			this.flags = flags;
		}
	}
}
