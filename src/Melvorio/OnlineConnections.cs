using System;
using System.Diagnostics;
using System.Collections.Generic;
using Quatevik.Async;
using SlapNetwork;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Melvorio {
	public class OnlineConnections {
		public const float PingUpdateInterval = 0.5f;


		/**
			A status for connections.
		*/
		public enum Status {
			Connecting,
			Connected,
			Disconnected,
		}


		private struct PingData {
			public uint id;
			public Stopwatch watch;

			public PingData(uint id, Stopwatch watch) {
				this.id = id;
				this.watch = watch;
			}
		}


		/**
			VERY dissapointingly, in order to maximize performance and extensibility while still keeping it easy to use,
			we have to make this interface with lots of public methods.

			Game code has next-to-no access to the actual connection in any other way.
		*/
		public abstract class Connection {
			/// <summary>
			/// Get the current connection status.
			/// </summary>
			public Status ConnectionStatus {
				get {
					if (conn == null) {
						// With no peer connection yet, the status is Connecting until the request
						// fails, then Disconnected.
						return (!failed)? Status.Connecting : Status.Disconnected;
					} else if (conn.Status == SlapNetwork.ConnectionStatus.Connected) {
						return Status.Connected;
					} else {
						return Status.Disconnected;
					}
				}
			}

			/// <summary>
			/// Get the user this connection is associated with.
			/// </summary>
			public IUser Id { get; protected set; }

			/// <summary>
			/// Gets if there is a live connection.
			/// </summary>
			public bool Active { get { return conn != null; } }

			/// <summary>
			/// The underlying peer connection, null until it has been resolved.
			/// </summary>
			protected IPeerConnection conn;

			/// <summary>
			/// Did connecting fail?
			/// </summary>
			protected bool failed;


			/// <summary>
			/// Closes this connection, disconnecting from the remote end point.
			/// </summary>
			public abstract void Close();


			/// <summary>
			/// Event for status changes.
			/// </summary>
			public event Action OnStatusUpdate;

			/// <summary>
			/// Whether enough pings have been measured to give an average.
			/// </summary>
			public bool ResolvedPing { get; protected set; }

			/// <summary>
			/// Event for when the average ping changes.
			/// </summary>
			public event Action OnPingUpdate;

			/// <summary>
			/// Event for when we got data.
			/// Ideal use case is to listen for when this event gets fired and then consume all data.
			/// </summary>
			public event Action OnGotData;


			/// <summary>
			/// Get the currently averaged ping, in milliseconds.
			/// </summary>
			public int AveragePing { get; protected set; }


			/// <summary>
			/// Get the job that resolves when this connection's connection is resolved.
			/// </summary>
			public Job<Connection> WaitForConnection() {
				return connJob;
			}


			/**
				Send an arbitrary block of data to the remote end point.

				<param name="reliable">Is message reliable or not.</param>
			*/
			public void Send(byte[] data, bool reliable) {
				// Until the connection resolves, data is copied into a pooled buffer and held in
				// sendQueue. The caller keeps ownership of the array it passed in.
				if (conn == null) {
					Debug.LogWarning("Sending on inactive channel");
					lock (sendQueue) {
						sendQueue.Add(ByteArrayPool.GetRawCopy(data));
					}
					return;
				}

				conn.Send(data, reliable);
			}


			/// <summary>
			/// Try to get the latest message we've gotten.
			/// This method's frequent-poll overhead is abysmal, the event system should be preffered.
			/// To syncrhonize popping messages using events, keep listening until it returns false.
			/// </summary>
			public bool GetMessage(out byte[] msg) {
				// A null msg goes with a false return. Each returned array should be handed back
				// via RecycleMessage once consumed.
				lock (messageQueue) {
					if (messageQueue.Count > 0) {
						msg = messageQueue.Dequeue();
						return true;
					} else {
						msg = null;
						return false;
					}
				}
			}


			/** Recycle a message received from a previous call to `GetMessage`. */
			public void RecycleMessage(byte[] msg) {
				ByteArrayPool.PutBytes(msg);
			}


			protected void FireStatus() {
				if (OnStatusUpdate != null) OnStatusUpdate();
			}


			protected void FireData() {
				if (OnGotData != null) OnGotData();
			}


			protected void FirePing() {
				if (OnPingUpdate != null) OnPingUpdate();
			}


			protected Queue<byte[]> messageQueue = new Queue<byte[]>();
			protected List<byte[]> sendQueue = new List<byte[]>();
			protected Job<Connection> connJob;
		}


		/**
			This is the real deal implementation of the class above.
			We're finally free do all we desire because we're in the one single internal class that is allowed
			to actually talk to the peer. All other code speaks to us only.
		*/
		private sealed class RealConnection : Connection {
			/** The ping data */
			private const int MaxPings = 12, MinPingHistory = 5, PingHistorySize = 20;
			private List<PingData> pings = new List<PingData>(MaxPings);
			private byte[] pingData = MakeHeader("ping", 8);
			private byte[] pongData = MakeHeader("pong", 8);

			/** Reference to the parent so we can access some of their shared things. */
			private OnlineConnections owner;

			/** The history of pings. */
			private List<int> pingHistory = new List<int>(PingHistorySize);

			/** The next ping id. */
			private uint nextPing;

			/** Our push signal for event data */
			private OnlinePump.IPushSignal<EventMode> eventSignal;

			/** Magic flags */
			private bool wasClosed;
			private bool wasCleared;


			public RealConnection(IUser user, OnlineConnections owner) {
				this.Id = user;
				this.owner = owner;
				// Events pushed from network callbacks are combined by OR-ing the flags, so
				// several pushes before the pump runs fire each event at most once. No event is
				// pushed when the flags are None.
				eventSignal = OnlinePump.GetPushSignal<EventMode>((mode) => {
					if ((mode & EventMode.Status) != 0) FireStatus();
					if ((mode & EventMode.Data) != 0) FireData();
					if ((mode & EventMode.Ping) != 0) FirePing();
				}, (a, b) => { return a | b; }, EventMode.None);

				/** Start resolving it */
				connJob = owner.client.RequestConnection(user)
				.Then<Connection>((IPeerConnection conn) => {
					this.conn = conn;

					// If Close ran before the connection resolved, the fresh peer connection is
					// closed here. Once the entry has been cleared, it is only logged.
					if (wasClosed) {
						// this --should-- never happen, but...
						if (!wasCleared) {
							Debug.LogWarning("Got peer connection to closed connection, closing");
							this.Close();
						} else {
							Debug.LogWarning("Closed connection was cleared to be reused");
						}
						return this;
					}

					// Messages sent before the connection resolved go out now, in order, and
					// their pooled copies go back to the pool.
					lock (sendQueue) {
						foreach(var msg in sendQueue) {
							conn.Send(msg, true);
							ByteArrayPool.PutBytes(msg);
						}
						sendQueue.Clear();
					}

					conn.OnDisconnect += Disconnect;
					conn.OnGetData += GotData;

					/** Tell our changelistener we got a connection */
					eventSignal.Push(EventMode.Status);

					Debug.Log("Got connection to " + Id.UserId);
					return this;
				},
				(Exception err) => {
					Debug.LogError("Error getting peer conn to " + user.UserId + ": " + err.Message);
					failed = true;

					// fire the update once anyway
					eventSignal.Push(EventMode.Status);

					// Rethrowing keeps the job failed for anyone awaiting WaitForConnection. The
					// failed flag and the status push have already been set before this.
					throw err;
				});
			}


#pragma warning disable 0414
			[Flags]
			private enum EventMode : int {
				None = 0,
				Status = 1,
				Data = 2,
				Ping = 4,
			}
#pragma warning restore 0414


			public override void Close() {
				wasClosed = true;
				if (conn != null) {
					conn.Close();
				}

				/** Clear everything associated with this connection. */
				eventSignal.Stop();
				// Pooled buffers still queued are returned to the pool, so arrays already taken
				// through GetMessage stay with the caller.
				lock (messageQueue) {
					foreach (byte[] msg in messageQueue) {
						ByteArrayPool.PutBytes(msg);
					}
					messageQueue.Clear();
				}
				lock (sendQueue) {
					foreach (byte[] msg in sendQueue) {
						ByteArrayPool.PutBytes(msg);
					}
					sendQueue.Clear();
				}
			}


			public bool WasClosed { get { return wasClosed; } }


			/** True if the live connection dropped or connecting failed. */
			public bool ShouldBeCleared {
				// Active is checked first because ConnectionStatus reads Disconnected both after a
				// failure and after a live link drops.
				get { return (Active && ConnectionStatus == Status.Disconnected) || failed; }
			}


			/** Clear it so we can use it again :) */
			public void Clear() {
				wasCleared = true;
			}


			public void SendPing() {
				if (conn == null) {
					return;
				}

				lock (pings) {
					// Keeps at most MaxPings (12) pings outstanding. The oldest is dropped without
					// recycling its Stopwatch, so a late pong for it is logged as unknown.
					if (pings.Count + 1 > MaxPings) {
						pings.RemoveAt(0);
					}

					uint id = nextPing++;
					Stopwatch watch = owner.GetFreeWatch();

					pings.Add(new PingData(id, watch));
					// PutUInt writes the id at offset 4 of the shared pingData header, after the
					// 4-byte "ping" tag. The send runs inside the pings lock so two callers cannot
					// overwrite that shared buffer at the same time.
					this.Send(GameParse.PutUInt(pingData, 4, id), true);
				}
			}


			private void FlushEvents(EventMode mode) {
				if ((mode & EventMode.Status) != 0) FireStatus();
				if ((mode & EventMode.Data) != 0) FireData();
				if ((mode & EventMode.Ping) != 0) FirePing();
			}


			private void Disconnect() {
				eventSignal.Push(EventMode.Status);
			}


			private void GotData() {
				PeerMessageData md;

				while (conn.PeekMessage(out md)) {
					// The pooled buffer may be larger than md.length, and rsize is not passed on.
					// So the handlers see the whole buffer, and HandleData copies all of it.
					ByteArrayPool.TempBuffer buffer = ByteArrayPool.GetBytes(md.length);
					int rsize;

					conn.ReadMessage(buffer.Buffer, out rsize);
					this.GotData(buffer.Buffer);

					// The buffer goes back to the pool once handled, so anything kept past this
					// point must be a copy.
					buffer.Dispose();
				}
			}


			private void GotData(byte[] data) {
				// Only the first 4 bytes are compared, so any payload starting with "ping" or
				// "pong" is taken as a control message and never reaches the message queue.
				if (GameParse.StartsWith(data, pingData, 4)) {
					HandlePing(data);
					return;
				} else if (GameParse.StartsWith(data, pongData, 4)) {
					HandlePong(data);
					return;
				} else {
					HandleData(data);
					return;
				}
			}


			private static int CalcAveragePing(List<int> history) {
				// Weights grow with the square of the index, so index 0 (the oldest sample) counts
				// for nothing and the newest counts most. For example, history [10, 20, 40] gives
				// weights 0, 1, 4 and (0 + 20 + 160) / 5 = 36. Integer division truncates.
				int avg = 0;
				int sum = 0;

				for (int i = 0, cnt = history.Count; i < cnt; i++) {
					int sq = i*i;
					avg += history[i] * sq;
					sum += sq;
				}

				if (sum > 0) {
					avg /= sum;
				}

				// Caps the reported average at four digits, 9999 ms.
				return Mathf.Min(avg, 9999);
			}


			private bool DequeuePing(uint id, out PingData data) {
				lock (pings) {
					for (int i = 0; i < pings.Count; i++) {
						PingData pd = pings[i];
						if (pd.id == id) {
							data = pd;
							pings.RemoveAt(i);
							return true;
						}
					}
					data = default(PingData);
					return false;
				}
			}


			private void HandlePing(byte[] data) {
				uint id = GameParse.GetUInt(data, 4);

				// pongData is one shared buffer, so the lock stops concurrent replies from
				// overwriting each other's id before sending.
				lock (pongData) {
					this.Send(GameParse.PutUInt(pongData, 4, id), true);
				}
			}


			private void HandlePong(byte[] data) {
				uint id = GameParse.GetUInt(data, 4);
				PingData pd;
				if (DequeuePing(id, out pd)) {
					pd.watch.Stop();
					long ms = pd.watch.ElapsedMilliseconds;
					// The Stopwatch goes back to the pool only once its matching pong arrives.
					owner.RecycleWatch(pd.watch);

					lock (pingHistory) {
						if (pingHistory.Count + 1 > PingHistorySize) {
							pingHistory.RemoveAt(0);
						}
						pingHistory.Add((int) ms);

						// The assignment is intentional: ResolvedPing is set on every pong, and
						// the average and ping event are updated only once MinPingHistory (5)
						// samples exist.
						if ((ResolvedPing = pingHistory.Count >= MinPingHistory)) {
							AveragePing = CalcAveragePing(pingHistory);
							eventSignal.Push(EventMode.Ping);
						}
					}
				} else {
					Debug.LogWarning("Got unknown ping");
				}
			}


			private void HandleData(byte[] data) {
				lock (messageQueue) {
					messageQueue.Enqueue(ByteArrayPool.GetRawCopy(data));
				}
				eventSignal.Push(EventMode.Data);
			}
		}


		/**
			private variables
		*/
		private List<RealConnection> allConns = new List<RealConnection>();
		private Stack<Stopwatch> watchPool = new Stack<Stopwatch>();

		private SlapNetwork.IClient client;
		private OnlinePump.IUpdateTag pingUpdater;

		/**
			methods and stuff
		*/
		public OnlineConnections(SlapNetwork.IClient client) {
			this.client = client;
			pingUpdater = OnlinePump.UpdateInterval(PingUpdateInterval, UpdatePings);
		}


		public Connection GetConnection(IUser forUser) {
			lock (allConns) {
				ClearInactive();

				foreach (var conn in allConns) {
					// Users are matched by reference equality on IUser, so a different instance
					// for the same user opens a second connection.
					if (conn.Id == forUser) {
						return conn;
					}
				}

				var newConn = new RealConnection(forUser, this);
				allConns.Add(newConn);
				return newConn;
			}
		}


		public void Close() {
			pingUpdater.Stop();
			lock (allConns) {
				foreach (RealConnection rc in allConns) {
					rc.Close();
				}
				allConns.Clear();
			}
		}


		#region Internal private stuff


		/** Simple and default way to have an ASCII string header with more possible space */
		private static byte[] MakeHeader(string hdr, int len) {
			// Bytes past the tag stay zero. The 8-byte length leaves bytes 4 to 7 for the uint id.
			// Each char is truncated to one byte, so the tag should be ASCII.
			byte[] header = new byte[len];
			for (int i = 0; i < hdr.Length; i++) {
				header[i] = (byte) hdr[i];
			}
			return header;
		}


		/** Clear all inactive and closed connections */
		private void ClearInactive() {
			// Iterates backwards so RemoveAt does not shift entries still to be visited.
			for(int i=allConns.Count-1; i>=0; i--) {
				RealConnection rc = allConns[i];
				/** Should be cleared removes us if we timeout or others */
				if (rc.WasClosed || rc.ShouldBeCleared) {
					/** Mark it as closed (this covers failed stuff since nothing else will handle it) */
					rc.Clear();
					allConns.RemoveAt(i);
				}
			}
		}


		/**
			Get a free Stopwatch from the pool.
		*/
		private Stopwatch GetFreeWatch() {
			lock (watchPool) {
				if (watchPool.Count > 0) {
					var watch = watchPool.Pop();
					// Restart resets and starts the pooled watch, so reused watches time from
					// zero.
					watch.Restart();
					return watch;
				} else {
					return Stopwatch.StartNew();
				}
			}
		}


		/**
			Recycle a Stopwatch back into the pool.
		*/
		private void RecycleWatch(Stopwatch watch) {
			lock (watchPool) {
				watchPool.Push(watch);
			}
		}


		/**
			Update loop for pinging
		*/
		private void UpdatePings() {
			lock (allConns) {
				for (int i = allConns.Count - 1; i >= 0; i--) {
					RealConnection con = allConns[i];

					/** Remove idle connections every ping update to make sure we don't leave them around forever. */
					if (con.ShouldBeCleared) {
						allConns.RemoveAt(i);
					} else {
						con.SendPing();
					}
				}
			}
		}
		#endregion
	}
}
