/*
 * Runs a peer-to-peer connectivity test in one of two modes chosen by RunTests: a Lidgren client
 * built through STUNLidgrenP2P, or a bare UDP socket wrapped in DumbClient. Either mode loops
 * inside the callback that delivers its client until Cancel sets clientDone. Each pass pushes its
 * own peer data to the test server every 10 seconds and fetches the server's peer list every 1
 * second (Lidgren) or 5 seconds (socket). Each fetched record is a user id plus serialized
 * P2PData, and a HashSet shared under a lock keeps a peer from being contacted again while it is
 * recorded. When the loop ends the client is stopped and done becomes true.
 */
using UnityEngine;
using Quatevik.Async;
using SlapNetwork.STUN;
using System;
using Quatevik.HTTP;

using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using SlapNetwork;
using Lidgren.Network;

namespace P2PTest
{
	public class P2PTester
	{
		/// <summary>
		/// Wraps one nonblocking UDP socket that sends and receives text prefixed with Head and
		/// answers a connect, ack, confirm exchange. SendTo only queues, so the socket is written
		/// only from Poll. The queue is locked because SendTo is also called from the search
		/// request's callback.
		/// </summary>
		class DumbClient
		{
			private const string Head = "a0bq";

			private ILogger logger;
			/// <summary>
			/// Template sender endpoint of IPAddress.Any port 0, handed to ReceiveFrom on every
			/// Poll.
			/// </summary>
			private EndPoint m_senderRemote;
			/// <summary>
			/// Receive buffer reused by every Poll; HandleData reads only the first len bytes, so
			/// leftover bytes from a longer earlier datagram are ignored.
			/// </summary>
			private byte[] m_buffer = new byte[1024];

			public Socket Socket { get; private set; }
			public STUNLidgrenP2P.P2PData PeerData { get; private set; }
			public string UserId { get; private set; }

			public DumbClient(Socket socket, STUNLidgrenP2P.P2PData peerData, ILogger logger)
			{
				this.logger = logger;
				this.Socket = socket;
				this.PeerData = peerData;
				// A fresh GUID per client that identifies it on the test server; RunClient puts it
				// into the seen set so the client never messages its own record.
				this.UserId = Guid.NewGuid().ToString();
				IPEndPoint any = new IPEndPoint(IPAddress.Any, 0);
				m_senderRemote = any;
			}

			private struct Message
			{
				public IPEndPoint target;
				public string message;
				public Message(IPEndPoint tgt, string msg)
				{
					this.target = tgt;
					this.message = msg;
				}
			};

			private List<Message> outBound = new List<Message>();

			public void SendTo(IPEndPoint addr, string msg)
			{
				lock (outBound)
				{
					outBound.Add(new Message(addr, msg));
				}
			}

			/// <summary>
			/// Decodes the datagram as UTF-8 and answers by the text after Head: connect gets ack,
			/// ack is logged and gets confirm, and confirm is only logged, so each exchange ends
			/// after three messages. Replies go through SendTo and leave on the next Poll. Text
			/// with Head but another suffix is dropped silently.
			/// </summary>
			private void HandleData(byte[] buf, int len, IPEndPoint from)
			{
				string msg = System.Text.Encoding.UTF8.GetString(buf, 0, len);
				logger.Log("Got " + len + " bytes of data from " + from + " : " + msg);

				if (msg.IndexOf(Head) == 0)
				{
					// avoid continuous feedback loop for client and server
					string sub = msg.Substring(Head.Length);
					if (sub == "connect")
					{
						SendTo(from, "ack");
					}
					else if (sub == "ack")
					{
						logger.LogSuccess("Got ack from " + from);
						SendTo(from, "confirm");
					}
					else if (sub == "confirm")
					{
						logger.LogSuccess("Got ack confirmation " + from);
					}
				}
				else
				{
					logger.LogWarning("Malformed data: " + msg);
				}
			}

			/// <summary>
			/// Waits up to 1000 microseconds for a datagram, handles at most one per call, then
			/// flushes the whole outgoing queue. A receive error throws out of Poll before the
			/// flush; RunClient catches it and tries again.
			/// </summary>
			public void Poll()
			{
				if (Socket.Poll(1000, SelectMode.SelectRead))
				{
					// Only the local copy is passed by ref, so the field keeps referring to the
					// Any:0 template across calls.
					EndPoint senderRemote = m_senderRemote;
					int bytesRead = Socket.ReceiveFrom(m_buffer, ref senderRemote);
					if (bytesRead > 0)
					{
						HandleData(m_buffer, bytesRead, (IPEndPoint)senderRemote);
					}
				}

				// Holding the lock for the whole flush makes SendTo callers wait, so a message
				// added mid-flush cannot be dropped by Clear.
				lock (outBound)
				{
					foreach (var msg in outBound)
					{
						logger.Log("sending " + msg.message + " to " + msg.target);
						string sendTxt = Head + msg.message;
						// A SocketException here is logged and the remaining queued messages are
						// still sent; the queue is cleared afterwards either way.
						try
						{
							Socket.SendTo(System.Text.Encoding.UTF8.GetBytes(sendTxt), msg.target);
						}
						catch (SocketException err)
						{
							logger.LogError("send to " + msg.target + " failed: " + err.SocketErrorCode);
						}
					}
					outBound.Clear();
				}
			}

			/// <summary>
			/// A Shutdown error is logged and Close still runs, so the socket is released either
			/// way.
			/// </summary>
			public void Stop()
			{
				try
				{
					Socket.Shutdown(SocketShutdown.Both);
				}
				catch (SocketException err)
				{
					logger.LogError(err.SocketErrorCode.ToString());
				}
				Socket.Close();
			}
		}

		private ILogger logger;

		public P2PTester(ILogger logger)
		{
			this.logger = logger;
		}

		/// <summary>
		/// Set only by Exit, after a run loop has stopped its client or a setup step failed;
		/// callers can poll it to learn the test has ended.
		/// </summary>
		public bool done { get; private set; }

		/// <summary>
		/// Loop flag for GotClient and RunClient; each loop resets it to false when it starts, so
		/// only a Cancel made while a loop runs ends it.
		/// </summary>
		private bool clientDone = false;
		public void Cancel()
		{
			clientDone = true;
		}

		private void Exit()
		{
			done = true;
		}

		/// <summary>
		/// Test server endpoint read from NetworkSettings under p2p-test-server, with a local
		/// default; a POST registers a client and a GET lists registered clients.
		/// </summary>
		static string testAddress = NetworkSettings.Get("p2p-test-server", "http://127.0.0.1:8080/api/debugserver/server.php");

		private static void Sleep(int ms)
		{
			System.Threading.Thread.Sleep(ms);
		}

		/// <summary>
		/// Posts the user id and serialized peer data without waiting; the outcome is only logged,
		/// so a failed push is simply repeated by the next 10-second push in GotClient.
		/// </summary>
		private static void PushClient(STUNLidgrenP2P client, IUser user, ILogger logger)
		{
			var url = testAddress;
			Dictionary<string, string> param = new Dictionary<string, string>();
			param.Add("user", user.UserId);
			param.Add("data", client.PeerData.Serialize());
			RequestJob.RequestJson(RequestData.MakePostRequest(url, param))
				.Then((res) =>
			{
				string result = res.GetString("result");
				if (result == "ok")
				{
					logger.Log("Client data pushed ok");
				}
				else
				{
					logger.LogError("Client data not pushed: " + result + "; " + res.GetString("message"));
				}
			},
				(err) =>
			{
				logger.LogException(err);
			});
		}

		/// <summary>
		/// Same request as the overload above, but keyed by the DumbClient's own GUID rather than a
		/// network user id.
		/// </summary>
		private static void PushClient(DumbClient client, ILogger logger)
		{
			var url = testAddress;
			Dictionary<string, string> param2 = new Dictionary<string, string>();
			param2.Add("user", client.UserId);
			param2.Add("data", client.PeerData.Serialize());
			RequestJob.RequestJson(RequestData.MakePostRequest(url, param2))
				.Then((res) =>
			{
				string result = res.GetString("result");
				if (result == "ok")
				{
					logger.Log("Client data pushed ok");
				}
				else
				{
					logger.LogError("Client data not pushed: " + result + "; " + res.GetString("message"));
				}
			},
				(err) =>
			{
				logger.LogException(err);
			});
		}

		/// <summary>
		/// Runs for every record of every search; the locked check-and-add asks for a connection
		/// only while the user is absent from peers. Removing the user in the disconnect and error
		/// handlers lets a later search retry it. master is an out parameter, so it is set when
		/// RequestConnection returns and the final log line can print it.
		/// </summary>
		private static void HandleClient(STUNLidgrenP2P client, INetwork network, IUser localUser, HashSet<IUser> peers, string userid, string peerData, ILogger logger)
		{
			// got some client
			var user = network.GetUserForId(userid);
			var data = STUNLidgrenP2P.P2PData.Deserialize(peerData);
			// Self is skipped before the set is touched, so the local user never enters peers.
			if (user == localUser)
			{
				// don't connect to self
				return;
			}
			lock (peers)
			{
				if (peers.Contains(user))
				{
					return;
				}
				peers.Add(user);
			}
			bool master;
			client.RequestConnection(data, user, 20.0f, out master)
				.Then((conn) =>
				{
					logger.LogSuccess("Got connection to user " + user.UserId);
					conn.OnDisconnect += () =>
					{
						logger.LogWarning("Disconnected from user " + user.UserId);
						lock (peers)
						{
							peers.Remove(user);
						}
					};
				}).Catch((err) =>
				{
					logger.LogException(err);
					lock (peers)
					{
						peers.Remove(user);
					}
				});
			logger.Log("Requesting peer conn to " + userid + "; " + data.remoteAddr + " -> " + data.localAddr + "; master: " + master);
		}

		/// <summary>
		/// Fetches the peer list with a GET and hands each [userId, serializedData] pair to
		/// HandleClient; a missing data array means no peers, and a result other than ok is logged
		/// with the server's message.
		/// </summary>
		private static void SearchClients(STUNLidgrenP2P client, INetwork network, IUser localUser, HashSet<IUser>  peers, ILogger logger)
		{
			var url = testAddress;
			RequestJob.RequestJson(RequestData.MakeGetRequest(url, null))
				.Then((res) =>
			{
				string result = res.GetString("result");
				if (result == "ok")
				{
					var arr = res.GetArray("data");
					if (arr != null)
					{
						for (int i = 0; i < arr.Length; i++)
						{
							var record = arr.GetArray(i);
							string peerId = record.GetString(0);
							string peerData = record.GetString(1);
							HandleClient(client, network, localUser, peers, peerId, peerData, logger);
						}
					}
				}
				else
				{
					logger.LogError("Did not get peer data: " + result + "; " + res.GetString("message"));
				}
			},
				(err) =>
			{
				logger.LogException(err);
				});
		}

		/// <summary>
		/// Unlike the Lidgren path, ids are never removed from peers, so each peer receives connect
		/// messages only the first time it is seen. Both its public and local addresses are tried;
		/// a null address, as in records from clients whose STUN query failed, is skipped.
		/// </summary>
		private static void HandleClient(DumbClient client, HashSet<string> peers, string userid, string peerdata)
		{
			lock (peers)
			{
				if (peers.Contains(userid))
				{
					return;
				}
				peers.Add(userid);
			}
			var data = STUNLidgrenP2P.P2PData.Deserialize(peerdata);
			if (data.remoteAddr != null)
			{
				client.SendTo(data.remoteAddr, "connect");
				// try connect anyway, we might be able to go around router security
				// with cooperation from the other client host
			}

			if (data.localAddr != null)
			{
				client.SendTo(data.localAddr, "connect");
			}
		}

		private static void SearchClients(DumbClient client, HashSet<string> peers, ILogger logger)
		{
			var url = testAddress;
			RequestJob.RequestJson(RequestData.MakeGetRequest(url, null))
				.Then((res) =>
			{
				string result = res.GetString("result");
				if (result == "ok")
				{
					var arr = res.GetArray("data");
					if (arr != null)
					{
						for (int i = 0; i < arr.Length; i++)
						{
							var record = arr.GetArray(i);
							string peerId = record.GetString(0);
							string peerData = record.GetString(1);
							HandleClient(client, peers, peerId, peerData);
						}
					}
				}
				else
				{
					logger.LogError("Did not get peer data: " + result + "; " + res.GetString("message"));
				}
			},
				(err) =>
				{
					logger.LogException(err);
				});
		}

		/// <summary>
		/// pushTime starts 100 seconds in the past, so now-100+10 is already earlier than now and
		/// the first push happens on the first pass; the first search follows about one second
		/// later. The 10 ms sleep keeps the loop from spinning.
		/// </summary>
		private void GotClient(STUNLidgrenP2P client, IUser user, INetwork network)
		{
			logger.Log("Got STUN client; peer data " + client.PeerData.localAddr + " -> " + client.PeerData.remoteAddr);

			DateTime pushTime = DateTime.Now.AddSeconds(-100);
			DateTime searchTime = DateTime.Now;

			HashSet<IUser> connectedPeers = new HashSet<IUser>();

			clientDone = false;
			while (!clientDone)
			{
				if (pushTime.AddSeconds(10) < DateTime.Now)
				{
					pushTime = DateTime.Now;
					PushClient(client, user, logger);
				}
				if (searchTime.AddSeconds(1) < DateTime.Now)
				{
					searchTime = DateTime.Now;
					SearchClients(client, network, user, connectedPeers, logger);
				}
				Sleep(10);
			}

			client.Stop();
			Exit();
		}

        /// <summary>
        /// Binds a nonblocking UDP socket to a system-chosen port, then runs the STUN query on that
        /// same socket so the reported public address belongs to the port used later for peer
        /// traffic. On failure the peer data carries a null public address and only the local
        /// endpoint with the bound port.
        /// </summary>
        private static Job<DumbClient> CreateClient(ILogger logger)
		{
			// socket that is common for server and client
			Socket socket = new Socket(SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(IPAddress.Any, 0));
			socket.Blocking = false;
			// try and open stun port
			return STUNUtils.Query(socket).Then<DumbClient>((res) =>
			{
				int myPort = ((IPEndPoint)socket.LocalEndPoint).Port;
				IPEndPoint localEndPoint = new IPEndPoint(NetUtility.GetMyAddress(out System.Net.IPAddress unused), myPort);
				var data = new STUNLidgrenP2P.P2PData(res.publicIp, localEndPoint, Guid.NewGuid());
				return new DumbClient(socket, data, logger);
			},
			(err) =>
			{
				logger.LogException(err);
				// fall back to local connection
				int myPort = ((IPEndPoint)socket.LocalEndPoint).Port;
				IPEndPoint localEndPoint = new IPEndPoint(NetUtility.GetMyAddress(out System.Net.IPAddress unused), myPort);
				var data = new STUNLidgrenP2P.P2PData(null, localEndPoint, Guid.NewGuid());
				return new DumbClient(socket, data, logger);
			});
		}

		/// <summary>
		/// A SocketException from Poll is logged and the pass restarts after 1 ms, skipping push
		/// and search for that pass; any other exception leaves the loop, after which the client is
		/// still stopped and done set.
		/// </summary>
		private void RunClient(DumbClient client)
		{
			logger.Log("Got dumb client; peer data " + client.PeerData.localAddr + " -> " + client.PeerData.remoteAddr);
			DateTime pushTime = DateTime.Now.AddSeconds(-100);
			DateTime searchTime = DateTime.Now;

			HashSet<string> connectedPeers = new HashSet<string>();
			connectedPeers.Add(client.UserId); // don't connect to self

			clientDone = false;
			while (!clientDone)
			{
				try
				{
					client.Poll();
				}
				catch (SocketException err)
				{
					logger.LogError(err.SocketErrorCode.ToString());
					Sleep(1);
					continue;
				}
				catch (Exception err)
				{
					logger.LogException(err);
					break;
				}
				if (pushTime.AddSeconds(10) < DateTime.Now)
				{
					pushTime = DateTime.Now;
					PushClient(client, logger);
				}
				if (searchTime.AddSeconds(5) < DateTime.Now)
				{
					searchTime = DateTime.Now;
					SearchClients(client, connectedPeers, logger);
				}
				Sleep(1);
			}

			client.Stop();
			Exit();
		}

		/// <summary>
		/// Shared error handler for setup steps: logs and marks the test done, since no loop will
		/// run to call Exit.
		/// </summary>
		private void BadError(Exception e)
		{
			logger.LogException(e);
			Exit();
		}

		/// <summary>
		/// Connects a DummyNetwork with a DummyPlatform, then creates the P2P client for the
		/// connected user; either failure goes to BadError, and GotClient runs inside the inner
		/// callback.
		/// </summary>
		private void RunLidgren()
		{
			DummyNetwork net = new DummyNetwork();
			net.Connect(new DummyPlatform(), new ConnectParams()).Then((client) =>
			{
				logger.Log("Connected, starting p2p client");
				STUNLidgrenP2P.Create(net, client.User, true).Then((cli) =>
				{
					GotClient(cli, client.User, net);
				}, BadError);
			}, BadError);
		}

		private void RunDumb()
		{
			CreateClient(logger).Then((client) =>
			{
				RunClient(client);
			}, BadError);
		}

		/// <summary>
		/// Completion is reported through done, not through a return value.
		/// </summary>
		public void RunTests(bool useLidgren)
		{
			if (useLidgren)
			{
				RunLidgren();
			}
			else
			{
				RunDumb();
			}
		}
	}
}
