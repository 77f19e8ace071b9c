/*
 * Carries each player's per-frame input between peers through the lobby's user listings. Outgoing
 * input is stored by frame, prefixed with a header and a packet type, and sent to every other
 * player and spectator. When the three previous frames are stored, those frames are packed
 * alongside the current one. PumpInput reads incoming messages from the other players, can hold
 * them for a set number of calls, then parses them and passes each frame to the input buffer.
 * Messages from spectators are discarded. Readiness, ping and error queries read state from the
 * shared TestOnlineLobby.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class TestOnlineRemoteInput : OnlineRemoteInput
	{
		/// <summary>
		/// The wire layout is the player byte, then the frame as a uint32, then the state, so bytes
		/// is 1 + 4 + StateP2P.ByteCount. ReadBytes must read the fields in the same order that
		/// WriteBytes writes them.
		/// </summary>
		public struct FrameP2PUIntOneFrame
		{
			public byte playerIndex;
			public uint frameIndex;
			public GameInputState.StateP2P state;
			public const int bytes = sizeof(byte) + sizeof(uint) + GameInputState.StateP2P.ByteCount;
			public FrameP2PUIntOneFrame(int playerIndex,int frameIndex, GameInputState.StateP2P state)
			{
				this.playerIndex = (byte)playerIndex;
				this.frameIndex = (uint)frameIndex;
				this.state = state;
			}
			public static FrameP2PUIntOneFrame Default { get { return new FrameP2PUIntOneFrame() { state = new GameInputState.StateP2P() }; } }

			public void WriteBytes(FastOutStream stream)
			{
				stream.Write(playerIndex);
				stream.Write(frameIndex);
				state.WriteBytes(stream);
			}
			public void ReadBytes(FastInStream stream)
			{
				playerIndex = stream.ReadByte();
				frameIndex = stream.ReadUInt32();
				state.ReadBytes(stream);
			}
		}

		/// <summary>
		/// Holds the current frame plus the three before it, newest first; for example, frameIndex
		/// 10 carries 10, 9, 8 and 7, and bytes is 5 + 4 × StateP2P.ByteCount.
		/// </summary>
		public struct FrameP2PUIntFourFrame
		{
			public byte playerIndex;
			public uint frameIndex;
			public GameInputState.StateP2P state;
			public GameInputState.StateP2P stateMinus1;
			public GameInputState.StateP2P stateMinus2;
			public GameInputState.StateP2P stateMinus3;
			public const int bytes = sizeof(byte) + sizeof(uint) + GameInputState.StateP2P.ByteCount * 4;
			public FrameP2PUIntFourFrame(int playerIndex, int frameIndex, GameInputState.StateP2P state,
				GameInputState.StateP2P state1, GameInputState.StateP2P state2, GameInputState.StateP2P state3)
			{
				this.playerIndex = (byte)playerIndex;
				this.frameIndex = (uint)frameIndex;
				this.state = state;
				this.stateMinus1 = state1;
				this.stateMinus2 = state2;
				this.stateMinus3 = state3;
			}
			/// <summary>
			/// Gives each state field its own new StateP2P, so ReadBytes has a state to fill for
			/// each.
			/// </summary>
			public static FrameP2PUIntFourFrame Default {
				get {
					return new FrameP2PUIntFourFrame() {
						state = new GameInputState.StateP2P(),
						stateMinus1 = new GameInputState.StateP2P(),
						stateMinus2 = new GameInputState.StateP2P(),
						stateMinus3 = new GameInputState.StateP2P(),
					};
				}
			}

			public void WriteBytes(FastOutStream stream)
			{
				stream.Write(playerIndex);
				stream.Write(frameIndex);
				state.WriteBytes(stream);
				stateMinus1.WriteBytes(stream);
				stateMinus2.WriteBytes(stream);
				stateMinus3.WriteBytes(stream);
			}
			public void ReadBytes(FastInStream stream)
			{
				playerIndex = stream.ReadByte();
				frameIndex = stream.ReadUInt32();
				state.ReadBytes(stream);
				stateMinus1.ReadBytes(stream);
				stateMinus2.ReadBytes(stream);
				stateMinus3.ReadBytes(stream);
			}
		}

		/// <summary>
		/// A player's position in this array is the index that incoming packets must carry to be
		/// accepted.
		/// </summary>
		public SlapNetwork.IUser[] players;
		public SlapNetwork.IUser[] spectators;
		public TestOnlineLobby lobbysys;

		/// <summary>
		/// The number of PumpInput calls a received message is held before it is handled; 0 handles
		/// each message at once.
		/// </summary>
		public int artificialdelay = 0;

		List<DelayedMessage> delayedMessages = new List<DelayedMessage>();
		/// <summary>
		/// Stores sent states by frame index so the next send can check whether the three previous
		/// frames are available.
		/// </summary>
		SortedList<int, GameInputState.StateP2P> sentFrames = new SortedList<int, GameInputState.StateP2P>();

		/// <summary>
		/// Both streams are reused across calls, which is why outStream is cleared before each
		/// message is written.
		/// </summary>
		FastOutStream outStream = new FastOutStream(32);
		FastInStream msgReader = new FastInStream();

		public TestOnlineRemoteInput(SlapNetwork.IUser[] pl, SlapNetwork.IUser[] sp, TestOnlineLobby ls, int extradelay = 0)
		{
			players = pl;
			spectators = sp;
			lobbysys = ls;
			artificialdelay = extradelay;
		}

		public void UpdateSpectators(SlapNetwork.IUser[] specs)
		{
			spectators = specs;
		}

		/// <summary>
		/// Takes the largest of the average and current ping over all players, the local one
		/// included; returns 0 when the user list is unavailable.
		/// </summary>
		public override int GetHighestPingMS()
		{
			SlapNetUserListings users;
			if(lobbysys.TryGetUsers(out users))
			{
				int amount = 0;
				for(int i = 0; i < players.Length;i++)
				{
					int ping = users.AvgPing(players[i]);
					if (ping > amount)
						amount = ping;
					ping = users.Ping(players[i]);
					if (ping > amount)
						amount = ping;
				}
				return amount;
			}
			return 0;
		}

		/// <summary>
		/// Sets both statuses to Prepared on a copy of localSetup, stores the copy back and raises
		/// localSetupChanged so the lobby picks up the new setup.
		/// </summary>
		public override void ReportLoadedReady()
		{
			var cps = lobbysys.localSetup;
			cps.status1 = TestOnlineLobby.PlayerStatus.Prepared;
			cps.status2 = TestOnlineLobby.PlayerStatus.Prepared;
			lobbysys.localSetup = cps;
			lobbysys.localSetupChanged = true;
		}

		/// <summary>
		/// Every player and spectator must be found in the lobby with status1 Prepared or Running;
		/// with no players and no spectators the result is true.
		/// </summary>
		public override bool AllPlayersLoadedReady()
		{
			bool allready = true;
			for(int i = 0; i < players.Length; i++)
			{
				TestOnlineLobby.ConnectedPlayerSetup pset;
				if(lobbysys.TryGetConnectedPlayer(players[i],out pset))
				{
					if (pset.status1 != TestOnlineLobby.PlayerStatus.Prepared && pset.status1 != TestOnlineLobby.PlayerStatus.Running)
						allready = false;
				}
				else
				{
					allready = false;
				}
			}
			for (int i = 0; i < spectators.Length; i++)
			{
				TestOnlineLobby.ConnectedPlayerSetup pset;
				if (lobbysys.TryGetConnectedPlayer(spectators[i], out pset))
				{
					if (pset.status1 != TestOnlineLobby.PlayerStatus.Prepared && pset.status1 != TestOnlineLobby.PlayerStatus.Running)
						allready = false;
				}
				else
				{
					allready = false;
				}
			}
			return allready;
		}

		/// <summary>
		/// Runs the same checks as GetError but yields every problem instead of stopping at the
		/// first. The sequence always ends with an Error.None entry at index -1, and one peer can
		/// yield both a connection error and a disconnect.
		/// </summary>
		public override IEnumerable<PlayerError> GetErrors()
		{
			SlapNetLobbyListings lbyslist;
			if (lobbysys.TryGetLobbies(out lbyslist))
			{
				if (!lbyslist.Joined)
				{
					yield return new PlayerError(Error.Other, -1);
				}
			}

			SlapNetUserListings users;
			if (lobbysys.TryGetUsers(out users))
			{
				for (int i = 0; i < players.Length; i++)
				{
					if (players[i] != lobbysys.User)
					{
						//networking error
						var result = users.GetConnectionState(players[i]);
						if (result == SlapNetUserListings.P2PConnectionState.Disconnected)
						{
							yield return new PlayerError(Error.Disconnect,i);
						}
						else if (result == SlapNetUserListings.P2PConnectionState.Error)
						{
							yield return new PlayerError(Error.Other, i);
						}
						else if (result == SlapNetUserListings.P2PConnectionState.Connecting)
						{
							yield return new PlayerError(Error.Other, i);
						}
						TestOnlineLobby.ConnectedPlayerSetup pset;
						if (lobbysys.TryGetConnectedPlayer(players[i], out pset))
						{
							// A peer who is missing from the lobby, or whose match slot differs
							// from the local one, is reported as disconnected even when its
							// connection is up.
							if (pset.InMatchIndex != lobbysys.localSetup.InMatchIndex)
							{
								yield return new PlayerError(Error.Disconnect, i);
							}
						}
						else
						{
							yield return new PlayerError(Error.Disconnect, i);
						}
					}
				}
			}
			
			yield return new PlayerError(Error.None, -1);
		}
		public override PlayerError GetError()
		{
			SlapNetLobbyListings lbyslist;
			if(	lobbysys.TryGetLobbies(out lbyslist))
			{
				if (!lbyslist.Joined)
				{
					return new PlayerError(Error.Other, -1);
				}
			}
			
			SlapNetUserListings users;
			if(lobbysys.TryGetUsers(out users))
			{
				for(int i = 0; i < players.Length;i++)
				{
					if(players[i] != lobbysys.User)
					{
						//networking error
						var result = users.GetConnectionState(players[i]);
						if (result == SlapNetUserListings.P2PConnectionState.Disconnected)
						{
							return new PlayerError(Error.Disconnect, i);
						}
						else if (result == SlapNetUserListings.P2PConnectionState.Error)
						{
							return new PlayerError(Error.Other, i);
						}
						else if(result == SlapNetUserListings.P2PConnectionState.Connecting)
						{
							return new PlayerError(Error.Other, i);
						}
						TestOnlineLobby.ConnectedPlayerSetup pset;
						if (lobbysys.TryGetConnectedPlayer(players[i], out pset))
						{
							if (pset.InMatchIndex != lobbysys.localSetup.InMatchIndex)
							{
								return new PlayerError(Error.Disconnect, i);
							}
						}
						else
						{
							return new PlayerError(Error.Disconnect, i);
						}
					}
				}
			}
			
			return new PlayerError(Error.None, -1);
		}


		public override void SendInputToAllPlayers(int playerIndex, int frameIndex, GameInputState.StateP2P state)
		{
			// The state is stored before packing so later calls can find it. Sending frame 10
			// after 7, 8 and 9 produces a four-frame packet, while frame 0 always goes out alone.
			sentFrames[frameIndex] = state;

			outStream.Clear();
			outStream.Write(MsgHeader, 0, MsgHeader.Length);
			if(sentFrames.ContainsKey(frameIndex - 1) && sentFrames.ContainsKey(frameIndex - 2)
				&& sentFrames.ContainsKey(frameIndex - 3))
			{
				FrameP2PUIntFourFrame fp = new FrameP2PUIntFourFrame(playerIndex, frameIndex, state,
					sentFrames[frameIndex - 1], sentFrames[frameIndex - 2], sentFrames[frameIndex - 3]);

				outStream.Write(FourFramePacket);
				fp.WriteBytes(outStream);
			}
			else
			{
				FrameP2PUIntOneFrame fp = new FrameP2PUIntOneFrame(playerIndex, frameIndex, state);

				outStream.Write(OneFramePacket);
				fp.WriteBytes(outStream);
			}

			SlapNetUserListings users;
			if (lobbysys.TryGetUsers(out users))
			{
				// One pooled copy of the message is sent to each recipient and released after both
				// loops.
				using (var tmp = ByteArrayPool.GetCopy(outStream))
				{
					var us = lobbysys.User;
					for (int i = 0; i < players.Length; i++)
					{
						var user = players[i];
						if (us != user)
						{
							users.SendTo(user, tmp.Buffer, false);
						}
					}
					for (int i = 0; i < spectators.Length; i++)
					{
						var user = spectators[i];
						if (us != user)
						{
							users.SendTo(user, tmp.Buffer, false);
						}
					}
				}
			}
		}
		public override void PumpInput(OnlineInputBuffer bfr)
		{
			SlapNetUserListings users;
			if(lobbysys.TryGetUsers(out users))
			{
				if (artificialdelay > 0)
				{
					// Walks the queue backward so RemoveAt does not skip entries. With a delay of
					// 2, a message queued on one call reaches countdown 1 on the next call and is
					// handled on the call after that. Each changed countdown is written back
					// because DelayedMessage is a struct.
					for (int i = delayedMessages.Count - 1; i > -1; i--)
					{
						var msg = delayedMessages[i];
						msg.countdown--;
						if (msg.countdown <= 0)
						{
							HandleMessage(bfr, msg.fromPlayer, msg.msg);
							users.RecycleMessage(msg.msg);
							delayedMessages.RemoveAt(i);
						}
						else
						{
							delayedMessages[i] = msg;
						}
					}
				}
				// Incoming P2P traffic is read before each player's queue is drained.
				users.ReadP2P();
				var us = lobbysys.User;
				for (int i = 0; i < players.Length; i++)
				{
					var user = players[i];
					if (us != user)
					{
						byte[] msg;
						while (users.TakeMessage(user, out msg))
						{
							// A buffer held for later is recycled only after it has been handled.
							if (artificialdelay > 0)
							{
								DelayedMessage dm = new DelayedMessage();
								dm.fromPlayer = i;
								dm.countdown = artificialdelay;
								dm.msg = msg;
								
								delayedMessages.Add(dm);
							}
							else
							{
								HandleMessage(bfr, i, msg);
								users.RecycleMessage(msg);
							}
						}
					}
				}
				for (int i = 0; i < spectators.Length; i++)
				{
					var user = spectators[i];
					if (us != user)
					{
						byte[] msg;
						while (users.TakeMessage(user, out msg))
						{
							// Messages from spectators are recycled without being read.
							users.RecycleMessage(msg);
						}
					}
				}
			}
		}

		/// <summary>
		/// A message without the header, or with an unknown type byte, is ignored. A packet is
		/// applied only when its player byte equals the sender's position in players, so one peer's
		/// input never fills another player's slot. A four-frame packet repeats the three earlier
		/// frames, so the buffer may receive a frame it already has.
		/// </summary>
		private void HandleMessage(OnlineInputBuffer bfr, int playerIndex, byte[] msg)
		{
			if (GameParse.StartsWith(msg, MsgHeader, MsgHeader.Length))
			{
				msgReader.Assign(msg, MsgHeader.Length);
			}
			else
				return;
			
			var otype = msgReader.ReadByte();
			switch (otype)
			{
				case OneFramePacket:
					FrameP2PUIntOneFrame f1 = FrameP2PUIntOneFrame.Default;
					f1.ReadBytes(msgReader);
					if (f1.playerIndex == playerIndex)
					{
						bfr.ValidInputFrame(f1.playerIndex, (int)f1.frameIndex, f1.state);
					}
					break;
				case FourFramePacket:
					FrameP2PUIntFourFrame f2 = FrameP2PUIntFourFrame.Default;
					f2.ReadBytes(msgReader);
					if(f2.playerIndex == playerIndex)
					{
						int fi = (int)f2.frameIndex;
						bfr.ValidInputFrame(f2.playerIndex, fi, f2.state);
						bfr.ValidInputFrame(f2.playerIndex, fi - 1, f2.stateMinus1);
						bfr.ValidInputFrame(f2.playerIndex, fi - 2, f2.stateMinus2);
						bfr.ValidInputFrame(f2.playerIndex, fi - 3, f2.stateMinus3);
					}
					break;
			}
		}

		/// <summary>
		/// Every outgoing message starts with these bytes, and any incoming message that lacks them
		/// is dropped.
		/// </summary>
		private static byte[] MsgHeader = new byte[] { (byte)'T', (byte)'V', (byte)'G', (byte)'A', (byte)'M', (byte)'E' };
		/// <summary>
		/// The type byte sent after the header, whose value matches the number of frames the packet
		/// carries.
		/// </summary>
		const byte OneFramePacket = 1;
		const byte FourFramePacket = 4;

		public override void RequestResendInputFrameRange(int fromPlayerIndex, int startFrame, int amount)
		{
		}


		public override void SendInputToPlayer(int sendToPlayerIndex, int frameIndex, GameInputState.StateP2P state)
		{
		
		}

		/// <summary>
		/// Holds a received message until countdown reaches zero; fromPlayer is the sender's index
		/// in players.
		/// </summary>
		public struct DelayedMessage
		{
			public int fromPlayer;
			public int countdown;
			public byte[] msg;
		}
	}
}
