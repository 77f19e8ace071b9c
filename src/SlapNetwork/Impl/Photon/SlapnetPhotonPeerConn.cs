/*
 * Represents a byte-message link to one Photon player in the current room. Send raises event 50
 * targeted at that player's actor. Incoming payloads arrive through GotData, are queued under a
 * lock, and are read back with PeekMessage then ReadMessage. Close ends the link locally and tells
 * the network, while GotClosed marks a remote close and raises OnDisconnect.
 */
#pragma warning disable 0618 // method deprecation
#pragma warning disable 1693 // generic closure capture

using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Quatevik.Async;

using ExitGames.Client.Photon;
using Photon.Pun;

using PPlayer = Photon.Realtime.Player;
using EventCaching = Photon.Realtime.EventCaching;
using LoadBalancingClient = Photon.Realtime.LoadBalancingClient;
using RaiseEventOptions = Photon.Realtime.RaiseEventOptions;
using RegionHandler = Photon.Realtime.RegionHandler;
using Region = Photon.Realtime.Region;
using PhotonLogLevel = ExitGames.Client.Photon.LogLevel;
using RoomInfo = Photon.Realtime.RoomInfo;
using RoomOptions = Photon.Realtime.RoomOptions;
using TypedLobby = Photon.Realtime.TypedLobby;
using UserId = Photon.Realtime.Player;
using DisconnectCause = Photon.Realtime.DisconnectCause;

namespace SlapNetwork.Impl.Photon
{
	public class SlapnetPhotonPeerConn : IPeerConnection
	{
		public const int EventId = 50;

		/// <summary>
		/// Reliable sends are not sequenced, so receivers cannot assume they arrive in send order.
		/// </summary>
		private static readonly SendOptions ReliableUnordered = new SendOptions()
		{
			Channel = 0,
			DeliveryMode = DeliveryMode.ReliableUnsequenced,
			Reliability = true,
			Encrypt = false
		};

		public IUser Peer { get; private set; }
		public UserId Player { get; private set; }
		/// <summary>
		/// Reports Disconnected after either kind of close, while the player is inactive, or when
		/// no room is joined.
		/// </summary>
		public ConnectionStatus Status
		{
			get
			{
				if (isClosed || Player.IsInactive || PhotonNetwork.CurrentRoom == null)
				{
					return ConnectionStatus.Disconnected;
				}
				return ConnectionStatus.Connected;
			}
		}
		
		/// <summary>
		/// Built once per connection, so every send targets only this player's actor and is not
		/// cached by the server.
		/// </summary>
		private RaiseEventOptions opts;
		private Network network;
		private bool isClosed;

		/// <summary>
		/// A queue, so reads return messages in arrival order.
		/// </summary>
		private Queue<byte[]> receivedData = new Queue<byte[]>();

		public SlapnetPhotonPeerConn(IUser peer, UserId player, Network network)
		{
			this.Peer = peer;
			this.Player = player;
			this.network = network;
			this.isClosed = false;

			opts = new RaiseEventOptions();
			opts.TargetActors = new int[] { player.ActorNumber };
			opts.CachingOption = EventCaching.DoNotCache;
		}

		public event Action OnGetData;
		public event Action OnDisconnect;

		/// <summary>
		/// The handler runs after the enqueue and outside the lock, so it already sees the new
		/// message.
		/// </summary>
		public void GotData(byte[] data)
		{
			lock (receivedData)
			{
				receivedData.Enqueue(data);
			}

			if (OnGetData != null)
			{
				OnGetData();
			}
		}
		
		/// <summary>
		/// Does not raise OnDisconnect; that event fires only from GotClosed.
		/// </summary>
		public void Close()
		{
			isClosed = true;
			network.PeerConnClosed(this);
		}
		
		public void GotClosed()
		{
			isClosed = true;
			if (OnDisconnect != null)
			{
				OnDisconnect();
			}
		}

		/// <summary>
		/// Reports the next message's length without removing it, so the caller can size the buffer
		/// for ReadMessage.
		/// </summary>
		public bool PeekMessage(out PeerMessageData data)
		{
			lock (receivedData)
			{
				if (receivedData.Count > 0)
				{
					data = new PeerMessageData(Peer, receivedData.Peek().Length);
					return true;
				}
			}
			data = new PeerMessageData();
			return false;
		}

		public void ReadMessage(byte[] buffer, out int length)
		{
			lock (receivedData)
			{
				if (receivedData.Count > 0)
				{
					// The buffer must be at least the peeked length, or the copy throws after the
					// message is already dequeued and lost.
					byte[] msg = receivedData.Dequeue();
					length = msg.Length;
					Array.Copy(msg, buffer, msg.Length);
					return;
				}
			}

			// With nothing queued, length is 0 and the buffer is left untouched.
			length = 0;
		}

		public void Send(byte[] data, bool reliable)
		{
			PhotonNetwork.RaiseEvent((byte)EventId, data, opts,
                reliable? ReliableUnordered : SendOptions.SendUnreliable);
		}
	}
}
