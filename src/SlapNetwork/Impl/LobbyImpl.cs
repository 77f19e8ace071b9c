/*
 * Keeps a client-side copy of a lobby's shared data, per-user data, member list and owner, and
 * sends changes to the server. Incoming server messages reach a Lobby through handlers registered
 * once in the static constructor; they update the local collections under locks and raise the
 * matching event after the lock is released. Outgoing data updates are diffed against the local
 * copy so only changed keys are sent, and the local copy is updated at the same time. LobbyId
 * keeps one instance per numeric id for the whole process.
 */
using Quatevik;
using Quatevik.Async;
using System;
using System.Net.Sockets;
using UnityEngine;
using System.Collections.Generic;
using Lidgren.Network;
using SlapNetwork.Messages.Client;
using SlapNetwork.Messages.Server;

namespace SlapNetwork.Impl
{
	public class LobbyId : ILobbyId
	{
		public int LocalId 
		{
			get;
			private set;
		}

		public string Id 
		{
			get;
			private set;
		}

		private Network network;

		/// <summary>
		/// Id is the decimal text of the number held in LocalId, e.g. 17 gives Id "17".
		/// </summary>
		private LobbyId(int id, Network network)
		{
			this.Id = id.ToString();
			this.LocalId = id;
			this.network = network;
		}

		public override string ToString()
		{
			return "LobbyId(" + LocalId + ")";
		}

		public Job<LobbyExtData> RequestFullData()
		{
			return network.RequestFullLobbyData(LocalId);
		}

		/// <summary>
		/// Static and shared by every Network: entries are never removed, and the network from the
		/// first Get for an id is kept for later callers.
		/// </summary>
		private static Dictionary<int, LobbyId> IdLookup = new Dictionary<int, LobbyId>();

		public static LobbyId Get(int id, Network network)
		{
			lock(IdLookup)
			{
				LobbyId ret;
				if(!IdLookup.TryGetValue(id, out ret))
					IdLookup[id] = ret = new LobbyId(id, network);
				return ret;
			}
		}
	}

	// maintains a local view of lobby data
	public class Lobby : ILobby 
	{
		/// <summary>
		/// Shared lobby keys and values, guarded by locking this dictionary itself.
		/// </summary>
		private Dictionary<string, string> lobbyData = new Dictionary<string, string>();
		/// <summary>
		/// Per-user data keyed by numeric user id; entries are created on demand by GetUser.
		/// </summary>
		private Dictionary<long, UserData> userData = new Dictionary<long, UserData>();
		private List<IUser> members = new List<IUser>();

		// shared temporary storage to keep from allocating lists all the time
		private List<LobbyDataPair> sendData = new List<LobbyDataPair>();

		// we need to store local data to send *difference* updates to server even between lobbies
		// rather than always sending all data (this can get really big, really fast)
		private class UserData
		{	
			public Dictionary<string, string> userData = new Dictionary<string, string>();
			public List<LobbyDataPair> sendData = new List<LobbyDataPair>();
		}

		public event System.Action OnDataUpdated;
		public event Action OnMembersUpdated;
		public event Action OnOwnerChanged;
		public event Action<LobbyChat> OnGotChat;

		public int Id { get { return id; } }
		private int id;

		public ILobbyId LobbyId { get; private set; }

		static Lobby()
		{
			// we only set up static data once
			SetupDataHandlers();
		}

		public LobbyStatus Status
		{
			get { return status; }
		}

		private Client client;

		private int maxMembers;
		private string password;

		private LobbyStatus status;
		public IUser Owner { get; private set; }

		public Lobby(int lobbyId, Client client, IUser owner, LobbyStartParams data)
		{
			this.id = lobbyId;
			this.LobbyId = SlapNetwork.Impl.LobbyId.Get(lobbyId, client.Network);
			this.client = client;
			Owner = owner;
			this.maxMembers = data.maxMembers;
			this.password = data.password;
			status = LobbyStatus.Active;
			// Registered with the client before the member list is filled, and the local user is
			// the first member; later members arrive through join messages.
			client.AddLobby(this);

			members.Add(client.User);
			Debug.Log("Lobby created: " + lobbyId);

		}

		private SetLobbyFlagsMessage LobbyFlagsMessage()
		{
			// Both flags and mask start at 0, so a message built here changes nothing until
			// SetLobbyFlag marks a flag.
			return new SetLobbyFlagsMessage(id, 0, 0);
		}

		private static void SetLobbyFlag(SetLobbyFlagsMessage msg, LobbyFlags flag, bool value)
		{
			// The mask records which flag this message sets, then the value bit is set or cleared,
			// e.g. Visible false from 0/0 gives mask = Visible's bit and flags = 0.
			msg.flagsMask |= (byte)flag;
			if(value)
			{
				msg.flags |= (byte)flag;
			}
			else
			{
				msg.flags &= (byte)~flag;
			}
		}

		public Job<NetworkResult> SetJoinable(bool joinable)
		{
			var msg = LobbyFlagsMessage();
			SetLobbyFlag(msg, LobbyFlags.Joinable, joinable);
			return client.SendGenericTransaction(msg);
		}
		public Job<NetworkResult> SetVisible(bool visible){
			var msg = LobbyFlagsMessage();
			SetLobbyFlag(msg, LobbyFlags.Visible, visible);
			return client.SendGenericTransaction(msg);
		}
		public Job<NetworkResult> SetShared(bool shared) {
			var msg = LobbyFlagsMessage();
			SetLobbyFlag(msg, LobbyFlags.Shared, shared);
			return client.SendGenericTransaction(msg);
		}

		public Job<NetworkResult> Leave()
		{
			// Local state is closed before the leave message is sent, so the lobby is already
			// Closed and removed from the client while the returned job is pending, whatever its
			// result.
			DoClose();
			return client.SendGenericTransaction(new LeaveLobbyMessage(id));
		}

		public Job<NetworkResult> SetMaxMembers(int newNumber)
		{
			return client.SendGenericTransaction(new SetLobbyMaxUsersMessage(id, newNumber));
		}

		public int GetMaxMembers()
		{
			return maxMembers;
		}

		public Job<NetworkResult> SetPassword(string newPassword)
		{
			return client.SendGenericTransaction(new SetLobbyPasswordMessage(id, newPassword));
		}

		// execute a shut down of the lobby by freeing all resources
		private void DoClose()
		{
			client.RemoveLobby(this);
			lock(members)
			{
				// Only members are cleared; lobby and user data stay readable after close.
				members.Clear();
			}
			status = LobbyStatus.Closed;
		}

		private static List<LobbyDataPair> ReadLobbyData(NetIncomingMessage msg)
		{
			// Wire format: a variable-length unsigned count, then that many key and value strings
			// in turn.
			var length = msg.ReadVariableUInt32();
			var ret = new List<LobbyDataPair>((int)length);
			for(int i = 0; i < length; i++)
			{
				var key = msg.ReadString();
				var value = msg.ReadString();
				ret.Add(new LobbyDataPair(key, value));
			}
			return ret;
		}

		/// <summary>
		/// Setups handlers for all messages sent to lobbies
		/// </summary>
		private static void SetupDataHandlers()
		{
			// Each handler receives the lobby the message is for together with the decoded
			// message.
			Client.AddLobbyDataHandler<LobbyClosedMessage>((Lobby lobby, LobbyClosedMessage data) => {
				lobby.DoClose();
			});

			Client.AddLobbyDataHandler<LobbyDataUpdateMessage>((Lobby lobby, LobbyDataUpdateMessage data) => {
				lobby.SetLocalLobbyData(data.data);
			});

			Client.AddLobbyDataHandler<LobbyUserDataUpdateMessage>((Lobby lobby, LobbyUserDataUpdateMessage data) => {
				lobby.SetLocalUserData(data.userid, data.data);
			});

			Client.AddLobbyDataHandler<LobbyUserJoinedMessage>((Lobby lobby, LobbyUserJoinedMessage data) => {
				// One join message can carry several users; each is resolved through UserLookup
				// and added, raising OnMembersUpdated once per user.
				var users = data.users;
				for(int i = 0; i < users.Count; ++i)
				{
					lobby.AddLocalUser(UserLookup.GetUser(users[i], lobby.client.Network));
				}
			});

			Client.AddLobbyDataHandler<LobbyUserLeftMessage>((Lobby lobby, LobbyUserLeftMessage data) => {
				lobby.RemoveLocalUser(UserLookup.GetUser(data.userid, lobby.client.Network));
			});

			Client.AddLobbyDataHandler<Messages.Client.LobbyChatMessage>((Lobby lobby, Messages.Client.LobbyChatMessage data) => {
				lobby.GotChat(data);
			});

			Client.AddLobbyDataHandler<LobbyOwnerChangeMessage>((Lobby lobby, LobbyOwnerChangeMessage data) => {
				lobby.OwnerChanged(data);
			});
		}

		#region local lobby data
		private void AddLocalUser(IUser user)
		{
			lock(members)
			{
				members.Add(user);
			}
			// Raised after the lock is released, so handlers run without the member list locked.
			if(OnMembersUpdated != null)
				OnMembersUpdated();
		}

		private void RemoveLocalUser(IUser user)
		{
			lock(members)
			{
				members.Remove(user);
			}
			if(OnMembersUpdated != null)
				OnMembersUpdated();
		}

		private void SetLocalLobbyData(List<LobbyDataPair> data)
		{
			lock(lobbyData) 
			{
				for(int i = 0; i < data.Count; ++i)
				{
					var d = data[i];
					// Server updates are merged key by key; keys absent from the message keep
					// their old values.
					lobbyData[d.key] = d.value;
				}
			}
			if(OnDataUpdated != null)
				OnDataUpdated();
		}

		/// <summary>
		/// Updates the send data from user data.
		/// </summary>
		/// <returns>A list with all changed parameters.</returns>
		private static List<LobbyDataPair> UpdateSendData(List<LobbyDataPair> data, List<LobbyDataPair> sendData, Dictionary<string, string> lobbyData)
		{
			// The cache list is cleared and refilled, so the returned list is only valid until the
			// next call with the same cache; callers hold the matching lock while using it.
			sendData.Clear();
			for(int i = 0; i < data.Count; ++i)
			{
				var d = data[i];
				string oldValue;
				bool haveOldValue = lobbyData.TryGetValue(d.key, out oldValue);
				// Example: stored {a:"1"} and input [a:"1", b:"2"] leave only b:"2" to send, and b
				// is stored.
				if(!haveOldValue || oldValue != d.value)
				{
					// The local copy is updated before the server has seen the change, so
					// repeating the same values sends nothing.
					lobbyData[d.key] = d.value;
					sendData.Add(d);
				}
			}
			return sendData;
		}

		/// <summary>
		/// Gets the send data cache from the lobby.
		/// </summary>
		/// <returns>The cache data.</returns>
		private List<LobbyDataPair> GetCacheData()
		{
			return sendData;
		}

		/// <summary>
		/// Gets the send data cache from the user cache
		/// </summary>
		private List<LobbyDataPair> GetCacheData(UserData user)
		{
			return user.sendData;
		}

		public void SetLobbyData(List<LobbyDataPair> data)
		{
			lock(lobbyData) 
			{
				var sendData = UpdateSendData(data, GetCacheData(), lobbyData);
				// An empty diff sends no message at all.
				if(sendData.Count > 0)
					client.SendOrdered(new SetLobbyDataMessage(id, sendData));
			}
		}

		/// <summary>Handle a server packet that contains user data update</summary>
		private void SetLocalUserData(long userid, List<LobbyDataPair> data)
		{
			// Non-weak lookup creates an entry for a user not seen before.
			var user = GetUser(userid, false);
			lock(user) 
			{
				var userData = user.userData;
				for(int i = 0; i < data.Count; ++i)
				{
					var d = data[i];
					userData[d.key] = d.value;
				}
			}
			if(OnDataUpdated != null)
				OnDataUpdated();
		}

		public void SetUserData(List<LobbyDataPair> data)
		{
			// Uses the local user's own UserData, whose cache list and values are separate from
			// the lobby-wide ones.
			UserData localUserData = GetUser(client.User, false);
			lock(localUserData) 
			{
				var sendData = UpdateSendData(data, GetCacheData(localUserData), localUserData.userData);
				if(sendData.Count > 0)
					client.SendOrdered(new SetLobbyUserDataMessage(id, sendData));
			}
		}

		public string GetLobbyData(string key)
		{
			lock(lobbyData) 
			{
				string value;
				// Returns null for a missing key.
				lobbyData.TryGetValue(key, out value);
				return value;
			}
		}

		public void GetAllData(List<LobbyDataPair> result)
		{
			// Appends to the caller's list without clearing it, so callers pass an empty list to
			// get only this lobby's data.
			lock(lobbyData)
			{
				foreach(var kv in lobbyData)
				{
					result.Add(new LobbyDataPair(kv.Key, kv.Value));
				}
			}
		}

		private UserData GetUser(long id, bool weak)
		{
			lock(userData)
			{
				UserData ret;
				// With weak true a missing id returns null instead of creating an entry.
				if(!userData.TryGetValue(id, out ret) && !weak) 
				{
					userData[id] = ret = new UserData();
				}
				return ret;
			}
		}
		private UserData GetUser(IUser user, bool weak)
		{
			long id;
			// A UserId that does not parse as a long leaves id at 0, so all such users share the
			// entry under key 0.
			long.TryParse(user.UserId, out id);
			return GetUser(id, weak);
		}

		public string GetUserData(IUser user, string key)
		{
			// Weak lookup, so reading data never adds entries for unknown users.
			UserData userD = GetUser(user, true);
			string value;
			if(userD != null)
			{
				lock(userD)
				{
					userD.userData.TryGetValue(key, out value);
					return value;
				}
			}
			else 
			{
				return null;
			}
		}

		public void GetMembers(List<IUser> result)
		{
			lock(members)
			{
				// Copies the current members into the caller's list under the lock; the caller's
				// list is not cleared first.
				result.AddRange(members);
			}
		}
		#endregion

		private void GotChat(Messages.Client.LobbyChatMessage msg)
		{
			var user = UserLookup.GetUser(msg.userid, client.Network);
			if(OnGotChat != null)
			{
				OnGotChat(new LobbyChat(user, msg.message));
			}
		}

		public void SendChat(string message)
		{
			// Chat goes through SendReliable, while data updates use SendOrdered.
			client.SendReliable(new Messages.Server.LobbyChatMessage(id, message));
		}

		private void OwnerChanged(LobbyOwnerChangeMessage msg)
		{
			// Owner is replaced before OnOwnerChanged fires, so handlers read the new owner.
			Owner = UserLookup.GetUser(msg.ownerId, client.Network);
			if(OnOwnerChanged != null)
				OnOwnerChanged();
		}
	}
}
