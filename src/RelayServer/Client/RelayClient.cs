/*
 * Wraps a Lidgren client for a relay server. Connect returns a Job: it starts the client, sends a
 * handshake, and loops through JobRunner.Run until the connection succeeds (the Job resolves) or
 * drops (the Job rejects). The caller then calls Poll repeatedly to drain incoming messages. Poll
 * raises join and leave events for channel-0 notices and data events for every other channel. Send
 * writes on channel 1. Poll's result turns false once a disconnect is seen.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Lidgren.Network;
using Quatevik.Async;
using RelayServer.Messages;
using UnityEngine;

namespace RelayServer.Client
{
	class RelayClient
	{
		/// <summary>
		/// Owned by this instance; it is shut down by Close, or by Poll when a disconnect is seen.
		/// </summary>
		NetClient client;
		public long Userid { get; private set; }
		/// <summary>
		/// Set true by the constructor and set false only by Poll on disconnect.
		/// </summary>
		public bool Active { get; private set; }

		/// <summary>
		/// Written first in the connect handshake.
		/// </summary>
		public const int ClientVersion = 1;

		public event Action<DataMessage> OnData;
		public event Action<JoinMessage> OnJoin;
		public event Action<LeaveMessage> OnLeave;

		public RelayClient (NetClient client, long userid)
		{
			this.client = client;
			this.Userid = userid;
			this.Active = true;
		}

		public void Close()
		{
			client.Disconnect ("bye");
			client.Shutdown ("bye");
		}

		public void Send(byte[] data)
		{
			var msg = client.CreateMessage ();
			msg.Write (data);
			// Uses channel 1, not 0, because Poll reads channel 0 as server notices and any other
			// channel as payload.
			client.SendMessage (msg, NetDeliveryMethod.ReliableSequenced, 1);
		}

		/// <summary>
		/// Reads without blocking until the queue is empty, then returns Active, so callers can
		/// stop polling once it is false.
		/// </summary>
		public bool Poll()
		{
			NetIncomingMessage msg;

			while( this.client.ReadMessage(out msg) )
			{
				switch(msg.MessageType)
				{
					case NetIncomingMessageType.Data:
					
						if( msg.SequenceChannel == 0 )
						{
							// The first byte picks the notice. Joined carries an int id and then a
							// userid, Left carries only a userid, and other types are ignored.
							var type = (ServerMessage)msg.ReadByte ();

							if (type == ServerMessage.Joined) {
								int id = msg.ReadVariableInt32 ();
								var joinUserid = msg.ReadVariableInt64 ();

								if (OnJoin != null)
									OnJoin (new JoinMessage (joinUserid, id));

							} else if (type == ServerMessage.Left) {
								var leftUserid = msg.ReadVariableInt64 ();

								if (OnLeave != null)
									OnLeave (new LeaveMessage (leftUserid));


							}
						}
						else
						{
							if (OnData != null) {
								// Nothing has been read yet, so the remaining length is the whole
								// payload. With no handler attached, the payload is skipped and
								// the message is only recycled.
								byte[] buffer = msg.ReadBytes (msg.LengthBytes - msg.PositionInBytes);
								OnData (new DataMessage (buffer));
							}
						}

						break;

					case NetIncomingMessageType.StatusChanged:

						// Checks the sender connection's status rather than reading a status byte
						// the way Connect does.
						if (msg.SenderConnection.Status == NetConnectionStatus.Disconnected) {
							Debug.Log ("relay client disconnected");
							this.Active = false;
							client.Shutdown ("bye");
						}

						break;

					case NetIncomingMessageType.ErrorMessage:
					case NetIncomingMessageType.WarningMessage:

						Debug.Log (msg.ReadString ());
						break;

					default:
						break;
				}

				// Every message is returned to the client's pool after dispatch, whatever its
				// type.
				client.Recycle (msg);
			}

			return this.Active;
		}

		public static Job<RelayClient> Connect(IPEndPoint server, long userid, string token)
		{
			Debug.Log ("relay connecting to " + server);

			return new Job<RelayClient> ((resolve, reject) => {
				var config = new NetPeerConfiguration ("solvonor-relay");

				var client = new NetClient (config);
				client.Start ();
				var msg = client.CreateMessage ();
				// Handshake order: version, then token, then userid.
				msg.WriteVariableInt32 (RelayClient.ClientVersion);
				msg.Write (token);
				msg.WriteVariableInt64 (userid);
				client.Connect (server, msg);

				JobRunner.Run (() => {
					while (true) {
						// Waits up to 500 ms. A timeout yields null and the loop waits again, so
						// the loop ends only on Connected or Disconnected.
						var inmsg = client.WaitMessage (500);
						if (inmsg == null)
							continue;

						switch (inmsg.MessageType) {
						case NetIncomingMessageType.StatusChanged:
							{
								var status = (NetConnectionStatus)inmsg.ReadByte ();

								if (status == NetConnectionStatus.Connected) {
									// Recycled here because the return skips the recycle at the
									// bottom of the loop.
									client.Recycle (inmsg);
									resolve (new RelayClient (client, userid));
									return;
								} else if (status == NetConnectionStatus.Disconnected) {
									string notice = "";
									// A reason is appended only when bytes follow the status byte;
									// a reason "full" gives "Failed to connect: full".
									if (inmsg.LengthBytes > inmsg.PositionInBytes)
										notice = ": " + inmsg.ReadString ();

									client.Recycle (inmsg);

									// No RelayClient exists to own the client on failure, so it is
									// shut down here.
									client.Shutdown ("close");
									reject (new Exception ("Failed to connect" + notice));
									return;
								}
							}
							break;

						case NetIncomingMessageType.ErrorMessage:
						case NetIncomingMessageType.WarningMessage:
							Debug.Log ("connecting relay client: " + inmsg.ReadString());
							break;

						default:
							break;
						}

						client.Recycle (inmsg);
					}
				});
			});
		}

	
	}
}
