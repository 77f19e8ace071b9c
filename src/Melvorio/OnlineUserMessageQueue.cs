/*
 * Tracks the ids of messages the local side has read, serialized as a count followed by the ids.
 * MarkRead returns false for an id already known. ClearFinished forgets ids whose messages are no
 * longer active for the user in the given OnlineTransactions, and reports whether it forgot any.
 */
using System.Collections.Generic;

namespace Melvorio {

public class OnlineUserMessageQueue : IFastSerializable {
	private HashSet<uint> known = new HashSet<uint>();

	/// <summary>
	/// Returns the live set rather than a copy, so later MarkRead and ClearFinished calls change
	/// what the caller holds.
	/// </summary>
	public HashSet<uint> GetReadIds() { return known; }
	public bool MarkRead(uint msgId) { return known.Add(msgId); }

	/// <summary>
	/// The ids are gathered first and removed in a second pass, because a HashSet cannot be changed
	/// while it is being enumerated.
	/// </summary>
	private List<uint> idsToClear = new List<uint>();
	public bool ClearFinished(SlapNetwork.IUser user, OnlineTransactions messages) {
		idsToClear.Clear();
		foreach(uint id in known) {
			if(!messages.IsMessageActive(user, id)) { idsToClear.Add(id); }
		}
		foreach(uint id in idsToClear) { known.Remove(id); }
		return idsToClear.Count > 0;
	}

	#region Serialization

	public void Read(FastInStream reader) {
		var count = reader.ReadVariableUInt32();
		known.Clear();
		for(uint i = 0; i < count; ++i) {
			known.Add(reader.ReadVariableUInt32());
		}
	}

	public void Write(FastOutStream writer) {
		writer.WriteVariableUInt32((uint)known.Count);
		foreach(var id in known) {
			writer.WriteVariableUInt32(id);
		}
	}

	#endregion
}

}
