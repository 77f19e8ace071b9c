/*
 * Keeps a queue of small pending messages for each user (an id, a type byte and a data byte), with
 * ids drawn from one counter, and serializes the whole state. Senders post with PostMessage, and
 * the reader's read ids are removed by ClearReadMessages. IsMessageActive lets
 * OnlineUserMessageQueue drop read ids whose messages are gone. Read replaces the state from a
 * stream, reusing existing lists and dropping users that are absent from the stream.
 */
using System;
using System.Collections.Generic;

namespace Melvorio {

public class OnlineTransactions : IFastSerializable {
	/// <summary>
	/// On the wire, the id is written as a variable-length uint, followed by the type byte and the
	/// data byte.
	/// </summary>
	public struct Message : IFastSerializable {
		public uint msgId;
		public byte msgType;
		public byte msgData;
		public Message(uint msgId, byte msgType, byte msgData) {
			this.msgId = msgId;
			this.msgType = msgType;
			this.msgData = msgData;
		}

		public void Read(FastInStream reader) {
			msgId = reader.ReadVariableUInt32();
			msgType = reader.ReadByte();
			msgData = reader.ReadByte();
		}
		public void Write(FastOutStream writer) {
			writer.WriteVariableUInt32(msgId);
			writer.Write(msgType);
			writer.Write(msgData);
		}
	}

	private HashSet<SlapNetwork.IUser> removedUsers = new HashSet<SlapNetwork.IUser>();
	private Dictionary<SlapNetwork.IUser, List<Message>> userMessages = new Dictionary<SlapNetwork.IUser, List<Message>>();
	/// <summary>
	/// Because PostMessage pre-increments, the first id issued from a fresh instance is 2; past
	/// uint.MaxValue the counter wraps to 0.
	/// </summary>
	private uint mNextId = 1;

	public void PostMessage(SlapNetwork.IUser targetUser, byte type, byte data) {
		uint id = ++mNextId;
		GetMessageQueue(targetUser).Add(new Message(id, type, data));
	}

	/// <summary>
	/// Drops the user's whole queue and returns whether one existed; it does not touch
	/// removedUsers.
	/// </summary>
	public bool UserRemoved(SlapNetwork.IUser userid) {
		return userMessages.Remove(userid);
	}

	public bool IsMessageActive(SlapNetwork.IUser user, uint id) {
		List<Message> messages;
		if(userMessages.TryGetValue(user, out messages)) {
			foreach(var msg in messages) { if(msg.msgId == id) { return true; } }
		}
		return false;
	}

	public void ForEachMessage<T>(Action<SlapNetwork.IUser, Message, T> func, T ctx) {
		foreach(var kvp in userMessages) {
			foreach(var msg in kvp.Value) {
				func(kvp.Key, msg, ctx);
			}
		}
	}

	/// <summary>
	/// Iterating backwards keeps RemoveAt from shifting entries not yet visited. Returns true if at
	/// least one message was removed.
	/// </summary>
	public bool ClearReadMessages(SlapNetwork.IUser userid, HashSet<uint> msgIds) {
		bool res = false;
		List<Message> messages;
		if(userMessages.TryGetValue(userid, out messages)) {
			for(int i = messages.Count - 1; i >= 0; --i) {
				if(msgIds.Contains(messages[i].msgId)) {
					messages.RemoveAt(i);
					res = true;
				}
			}
		}
		return res;
	}

	#region Serialization

	/// <summary>
	/// The format is: the next id, the user count, then for each user the user record, the message
	/// count and the messages. Read must consume fields in exactly this order.
	/// </summary>
	public void Write(FastOutStream writer) {
		writer.WriteVariableUInt32(mNextId);
		writer.WriteVariableUInt32((uint)userMessages.Count);
		foreach(var kvp in userMessages) {
			GameParse.WriteUser(writer, kvp.Key);
			var lst = kvp.Value;
			writer.WriteVariableUInt32((uint)lst.Count);
			foreach(var data in lst) {
				data.Write(writer);
			}
		}
	}

	/// <summary>
	/// removedUsers starts as every current user, and each user read from the stream is struck off;
	/// the rest are deleted afterwards. For example, if A and B are held and the stream has B and
	/// C, A is removed, B's list is refilled and C is created.
	/// </summary>
	public void Read(FastInStream reader) {
		removedUsers.Clear();
		foreach(var kvp in userMessages) { removedUsers.Add(kvp.Key); }
		mNextId = reader.ReadVariableUInt32();
		uint count = reader.ReadVariableUInt32();
		for(uint i = 0; i < count; ++i) {
			var user = GameParse.ReadUser(reader);
			removedUsers.Remove(user);
			uint lstCount = reader.ReadVariableUInt32();
			var lst = GetMessageQueue(user);
			lst.Clear();
			for(uint j = 0; j < lstCount; ++j) {
				var data = new Message();
				data.Read(reader);
				lst.Add(data);
			}
		}

		foreach(var user in removedUsers) { userMessages.Remove(user); }
	}

	#endregion

	#region Private Helpers

	/// <summary>
	/// Creates an empty queue on demand, so PostMessage and Read add users implicitly.
	/// </summary>
	private List<Message> GetMessageQueue(SlapNetwork.IUser forUser) {
		List<Message> res;
		if(!userMessages.TryGetValue(forUser, out res)) {
			userMessages[forUser] = res = new List<Message>();
		}
		return res;
	}

	#endregion
}

}
