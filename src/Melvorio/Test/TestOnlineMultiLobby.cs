/*
 * Drives a multi-process stress test of online lobbies and matches, with one host process and
 * several client processes linked by a remote-control channel. The host is the editor or a player
 * started with "test-server". It gathers client remotes, then runs up to 1000 rounds. Each round
 * creates or recreates a match, locks it, steps every member through Loading, Loaded and Idle, and
 * exchanges numbered frame messages with resend requests. A round may then leave the match or the
 * whole lobby. Clients register named commands that the host invokes and answer with strings
 * starting "ok". The lobby, match, pending ping tags and the respondingToPings flag are shared
 * between the command handlers and the coroutines. Network results are pushed to the Unity thread
 * before they touch these fields.
 */
using Quatevik.Async;
using static Melvorio.Test.RemoteControlTest;
using IResponder = Melvorio.Test.RemoteControlTest.IResponder;
using SlapNetwork;
using SlapNetwork.Impl;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio.Test
{
	public class TestOnlineMultiLobby : UnityEngine.MonoBehaviour
	{
		/// <summary>
		/// Template that AddText clones for each message; each clone goes under the template's
		/// parent and is activated.
		/// </summary>
		public Text msgText;

		/// <summary>
		/// Once more clones than this exist, the oldest are destroyed. With 10, the eleventh
		/// message removes the first.
		/// </summary>
		public int maxTexts = 10;
		Queue<Text> activeTexts = new Queue<UnityEngine.UI.Text>();
		/// <summary>
		/// logMessageReceivedThreaded may call ServerGotLog from any thread, so file writes are
		/// serialized on this lock.
		/// </summary>
		object logFileLock = new object();
		/// <summary>
		/// False until the first log message of the run recreates the file; later messages only
		/// append.
		/// </summary>
		bool clearFile;
		const string LogFile = "test-server-log.txt";
		/// <summary>
		/// Loop condition polled by both PingResponder and SendMatchFrames, so clearing it stops
		/// whichever of them is running.
		/// </summary>
		bool respondingToPings;

		/// <summary>
		/// Seconds allowed for lobby joins, user counts, status waits and most JobOrTimeout
		/// wrappers.
		/// </summary>
		static float TimeoutTime = 20f;
		/// <summary>
		/// Ping and pong payloads that PingResponder matches byte for byte with BytesEqual.
		/// </summary>
		static byte[] PingBytes = Encoding.UTF8.GetBytes("pplingping");
		static byte[] PongBytes = Encoding.UTF8.GetBytes("pplongpong");
		/// <summary>
		/// Shared generator used only to shuffle the restart order in ServerTestRound.
		/// </summary>
		static System.Random ShuffleRNG = new System.Random();

		SlapNetwork.IClient networkClient;
		OnlineConnections connections;
		OnlineBlockList blockList;

		RemoteControl currentRemote;
		ServerConnection currentServer;

		OnlineLobby lobby;
		OnlineLobby.Match match;

		/// <summary>
		/// One pending tag per remote user. SendPing replaces any earlier tag. PingResponder
		/// resolves it on a pong, and SendMatchFrames resolves it once the final frame arrives.
		/// </summary>
		Dictionary<IUser, JobTag> pingResponse = new Dictionary<IUser, JobTag>();

		/// <summary>
		/// Pairs a key with the result string that WaitForInput hands back. Action&lt;T&gt;
		/// elsewhere still binds to System.Action&lt;T&gt;, because this struct takes no type
		/// parameters.
		/// </summary>
		struct Action
		{
			public KeyCode btn;
			public string res;

			public Action(KeyCode btn, string res)
			{
				this.btn = btn;
				this.res = res;
			}
		}

		/// <summary>
		/// Client-side handler that forwards each log entry to the host; it does nothing until
		/// ClientGotRemote sets currentRemote.
		/// </summary>
		void GotLog(string logString, string stackTrace, LogType type)
		{
			if(currentRemote != null)
			{
				currentRemote.SendLog(logString, stackTrace, type);
			}
		}

		/// <summary>
		/// Host-side handler that writes every log entry to a text file beside the process.
		/// </summary>
		void ServerGotLog(string logString, string stackTrace, LogType type)
		{
			lock(logFileLock)
			{
				if(!clearFile)
				{
					clearFile = true;

					// CreateText truncates any file left from a previous run before the header is
					// written.
					using(var sw = File.CreateText(LogFile))
					{
						sw.WriteLine("Log file created at " + DateTime.Now.ToString());
						sw.WriteLine();
					}
				}

				using(var sw = File.AppendText(LogFile))
				{
					// Plain Log entries get no level line; warnings, errors and exceptions are
					// prefixed with their type name.
					if(type != LogType.Log)
					{
						sw.WriteLine(type.ToString());
					}
					sw.WriteLine(logString);
					sw.WriteLine(stackTrace);
					sw.WriteLine();
				}
			}
		}

		/// <summary>
		/// Posts the UI update to the Unity thread, because callers include network callbacks and
		/// Instantiate and Destroy need the main thread.
		/// </summary>
		void AddText(string value, Color color)
		{
			SlapNet.RunOnUnityThread(() =>
			{
				if(msgText != null)
				{
					var texti = Instantiate(msgText, msgText.transform.parent);
					texti.text = value;
					texti.color = color;
					texti.gameObject.SetActive(true);

					activeTexts.Enqueue(texti);

					// A loop rather than a single dequeue, so a lowered maxTexts is honoured on
					// the next message.
					while(activeTexts.Count > maxTexts)
					{
						Destroy(activeTexts.Dequeue().gameObject);
					}
				}
			});
		}

		void Print(string msg)
		{
			Debug.Log(msg);
			AddText(msg, Color.white);
		}
		void PrintError(string msg)
		{
			Debug.LogError(msg);
			AddText(msg, Color.red);
		}
		/// <summary>
		/// Shows only the message on screen but logs the full exception with its stack trace.
		/// </summary>
		void PrintError(string msg, Exception err)
		{
			AddText(msg + ": " + err.Message, Color.red);
			Debug.LogError(msg + ": " + err.Message);
			Debug.LogException(err);
		}

		/// <summary>
		/// The editor always acts as host; a player build hosts only when one argument equals
		/// "test-server" exactly.
		/// </summary>
		bool IsServer()
		{
			if(Application.isEditor)
				return true;
			var args = Environment.GetCommandLineArgs();
			foreach(var arg in args)
			{
				if(arg == "test-server")
					return true;
			}
			return false;
		}
		/// <summary>
		/// Returns the token after the first occurrence of key. It returns null when key is absent
		/// or is the last argument.
		/// </summary>
		static string GetCmdArg(string key)
		{
			var args = Environment.GetCommandLineArgs();
			for(int i = 0; i < args.Length; i++)
			{
				if(args[i] == key && i+1 < args.Length)
				{
					return args[i+1];
				}
			}
			return null;
		}

		/// <summary>
		/// Returns null when the argument is missing or blank, and that null is passed unchanged to
		/// ConnectRemote.
		/// </summary>
		string GetServerAddr()
		{
			var addr = GetCmdArg("test-server-addr");
			if(!string.IsNullOrWhiteSpace(addr))
			{
				Print("Using server address "+addr);
				return addr;
			}
			return null;
		}

		/// <summary>
		/// Defaults to 9099. A non-numeric value makes int.Parse throw.
		/// </summary>
		int GetServerPort()
		{
			var str = GetCmdArg("test-server-port");
			if(!string.IsNullOrWhiteSpace(str))
			{
				return int.Parse(str);
			}
			return 9099;
		}
		/// <summary>
		/// Defaults to "multitest". The value is given to every searcher as an exclusive id and
		/// printed on connect.
		/// </summary>
		string GetTestEnv()
		{
			var str = GetCmdArg("test-env");
			if(!string.IsNullOrWhiteSpace(str))
			{
				return str;
			}
			return "multitest";
		}

		/// <summary>
		/// Hooks the log handler for this role only in player builds, then connects to the network.
		/// On the Unity thread it creates the shared client, connections and block list, then
		/// starts either the host server or the client remote.
		/// </summary>
		void Start()
		{
			if(!Application.isEditor)
			{
				if(IsServer())
					Application.logMessageReceivedThreaded += ServerGotLog;
				else
					Application.logMessageReceivedThreaded += GotLog;
			}

			// Kept low for the whole run, except while SendMatchFrames raises it to 120.
			Application.targetFrameRate = 15;

			Print("Connecting...");

			// The connect result is pushed to the Unity thread before fields are assigned and
			// Print is called.
			SlapNet.GetNetwork().Connect(SlapNet.GetPlatform(), new ConnectParams())
			.Then(SlapNet.PushToUnityThread).Then(c =>
			{
				Print("Connected");
				Print("Test env "+GetTestEnv());

				networkClient = c;
				connections = new OnlineConnections(c);
				blockList = new OnlineBlockList();

				if(IsServer())
				{
					Print("We are designated host");
					// The server is stored so OnDestroy can close it. The chain is pushed to the
					// Unity thread before StartCoroutine runs.
					RemoteControlTest.StartServer(GetServerPort(), 10090).Then(server =>
					{
						currentServer = server;
						return SlapNet.PushToUnityThread(server);
					}).Then(server =>
					{
						StartCoroutine(WaitForClients(server));
					},
					err =>
					{
						PrintError("Error setting up server", err);
					});
				}
				else
				{
					Print("We are designated client");

					RemoteControlTest.ConnectRemote(10090, GetServerPort(), GetServerAddr())
					.Then(remote =>
					{
						ClientGotRemote(remote);
					},
					err =>
					{
						PrintError("Error setting up client", err);
					});
				}
			});
		}

		/// <summary>
		/// Removes the same handler Start added; IsServer reads the unchanged command line, so it
		/// picks the same branch.
		/// </summary>
		void OnDestroy()
		{
			if(!Application.isEditor)
			{
				if(IsServer())
					Application.logMessageReceivedThreaded -= ServerGotLog;
				else
					Application.logMessageReceivedThreaded -= GotLog;
			}

			if(currentRemote != null)
			{
				currentRemote.Close();
				currentRemote = null;
			}
			if(currentServer != null)
			{
				currentServer.Close();
				currentServer = null;
			}
		}

		/// <summary>
		/// Leaves the lobby, drops the match reference and closes peer connections. networkClient
		/// and the remote link stay open.
		/// </summary>
		void Cleanup()
		{
			Print("Cleanup");
			if(lobby != null)
			{
				lobby.Leave();
				lobby = null;
			}
			match = null;
			if(connections != null)
			{
				connections.Close();
				connections = null;
			}
		}

		/// <summary>
		/// The first loop waits until none of the keys is still held, so a key held from an earlier
		/// prompt is not taken as the answer. The second loop polls every frame until a listed key
		/// goes down or the timeout runs out. On timeout onDone is never called.
		/// </summary>
		IEnumerator WaitForInput(Action<Action> onDone, float timeout, params Action[] btns)
		{
			bool done = false;
			while(!done)
			{
				done = true;
				foreach(var a in btns)
				{
					if(Input.GetKey(a.btn))
					{
						done = false;
						yield return null;
					}
				}
			}

			// With float.PositiveInfinity the timeout never reaches zero, so only a key press ends
			// the wait.
			while(timeout > 0)
			{
				timeout -= Time.deltaTime;

				foreach(var a in btns)
				{
					if(Input.GetKey(a.btn))
					{
						onDone(a);
						yield break;
					}
				}
				yield return null;
			}
		}

		/// <summary>
		/// Accepts client remotes one at a time until the operator presses Space. X accepts another
		/// client, and a failed wait simply loops back.
		/// </summary>
		IEnumerator WaitForClients(ServerConnection server)
		{
			Print("Test server started");

			var clients = new List<RemoteControl>();

			while(true)
			{
				Print("Waiting for target");

				var job = server.WaitForRemote();
				RemoteControl conn = null;
				// On error conn stays null, so the loop skips the prompt and waits for a remote
				// again.
				yield return Job.Wait(job, res =>
				{
					conn = res;
				},
				err =>
				{
					PrintError("WaitForClient error", err);
				});

				if(conn != null)
				{
					clients.Add(conn);
					Print("Press SPACE to start, X to accept another target");

					string act = null;

					yield return WaitForInput(
						r => { act = r.res; },
						float.PositiveInfinity,
						new Action(KeyCode.Space, "start"),
						new Action(KeyCode.X, "next")
						);

					if(act == "start")
					{
						break;
					}
					else if(act == "next")
					{
						continue;
					}
					else
					{
						Print("Exiting");
						Cleanup();
						yield break;
					}
				}
			}

			// ServerGotRemote runs only after the break on "start"; the other exits never reach
			// it.
			ServerGotRemote(clients);
		}

		OnlineLobbySearcher MakeSearcher()
		{
			var s = new OnlineLobbySearcher(networkClient, connections, blockList);
			s.AddExclusiveId(GetTestEnv());
			return s;
		}

		/// <summary>
		/// Registers every command the host can send. Each handler runs on the Unity thread through
		/// RegCom and replies with a string the host checks for an "ok" prefix. The handlers share
		/// the lobby and match fields with the ping and frame coroutines.
		/// </summary>
		void ClientGotRemote(RemoteControl ctrl)
		{
			Print("Client started");

			currentRemote = ctrl;

			RegCom(ctrl, "join", resp =>
			{
				var sr = MakeSearcher();
				// With an argument the client joins the lobby whose Id equals it. Without one it
				// joins the best lobby found or starts one.
				if(resp.Args.Length > 0)
				{
					// Join specific one
					sr.SearchLobbies(OnlineLobbySearcher.SearchModeAll)
					.Then(lobbies =>
					{
						foreach(var res in lobbies)
						{
							if(res.Id == resp.Args[0])
								return res;
						}
						// Throwing inside Then rejects the chain, which ends in Catch and rejects
						// the response.
						throw new Exception("Lobby "+resp.Args[0]+" not found");
					})
					.Then(l => l.Join())
					.Then(ol =>
					{
						lobby = ol;
						resp.Resolve("ok");
					})
					.Catch(err =>
					{
						resp.Reject(err);
					});
				}
				else
				{
					// Join one or create new one
					sr.JoinBestOrStart(OnlineLobbySearcher.SearchModeAll, OnlineLobbySearcher.DefaultStartMode("test lobby", OnlineLobby.StartMode.None))
						.Then(l =>
						{
							lobby = l;
							resp.Resolve("ok");
						},
						err =>
						{
							resp.Reject(err);
						});
				}
			});

			RegCom(ctrl, "leave", resp =>
			{
				if(lobby == null)
				{
					resp.Reject(new Exception("Not in a lobby"));
				}
				else
				{
					// Fields are cleared only after Leave succeeds; on failure the client still
					// holds its lobby and match.
					lobby.Leave().Then(r =>
					{
						lobby = null;
						match = null;
						resp.Resolve("ok");
					},
					resp.Reject);
				}
			});

			// Replies "ok:<matchId>", which the host splits on ':' and parses as an int.
			RegCom(ctrl, "startmatch", resp =>
			{
				if(lobby == null)
				{
					resp.Reject(new Exception("Not in a lobby"));
					return;
				}
				if(match != null)
				{
					resp.Reject(new Exception("Already has a match"));
					return;
				}

				// The argument is the total player count including the host. With three clients
				// the host sends "4", and it is truncated to byte.
				var numPlayers = int.Parse(resp.Args[0]);

				var rules = lobby.Rules;
				rules.players = (byte)numPlayers;

				OnlineLobby.MatchRequestBuilder mb = new OnlineLobby.MatchRequestBuilder();
				mb = mb.Rules(rules);
				mb = mb.Mode(OnlineLobby.Match.RequestMode.Creating);

				lobby.RequestMatch(mb).Job.Then(m =>
				{
					match = m;
					resp.Resolve("ok:" + m.MatchId);
				},
				resp.Reject);
			});

			RegCom(ctrl, "joinmatch", resp =>
			{
				if(match != null)
				{
					resp.Reject(new Exception("Already has a match"));
					return;
				}
				if(lobby == null)
				{
					resp.Reject(new Exception("Not in a lobby"));
					return;
				}
				// The argument is the decimal match id the host got from its own match or from a
				// client's startmatch reply.
				lobby.RequestMatch(lobby.MakeRequestBuilder().SpecificMatch(int.Parse(resp.Args[0])))
					.Job.Then(m =>
				{
					match = m;
					resp.Resolve("ok");
				},
				err =>
				{
					resp.Reject(err);
				});
			});

			RegCom(ctrl, "lockmatch", resp =>
			{
				if(match == null)
				{
					resp.Reject(new Exception("Not in a amtch"));
					return;
				}

				match.Lock().Then(om =>
				{
					resp.Resolve("ok");
				},
				resp.Reject);
			});

			// The match field is cleared at once, not when CancelWait completes, so a following
			// joinmatch is not refused as "Already has a match".
			RegCom(ctrl, "leavematch", resp =>
			{
				if(match == null)
				{
					resp.Reject(new Exception("Not in a match"));
					return;
				}

				match.CancelWait().Then(() =>
				{
					resp.Resolve("ok");
				},
				resp.Reject);

				match = null;
			});

			RegCom(ctrl, "rejoin", resp =>
			{
				if(match == null)
				{
					resp.Reject(new Exception("Not in a match"));
					return;
				}

				// RestartMatch stores the recreated match in the field, so the printed id is the
				// new one.
				RestartMatch(match).Then(() =>
				{
					Print("rejoined new match "+match.MatchId);
					resp.Resolve("ok");
				},
				resp.Reject);
			});

			RegCom(ctrl, "setstatus", resp =>
			{
				if(lobby == null)
				{
					resp.Reject(new Exception("Not in a lobby"));
					return;
				}

				// The argument is the byte value of LocalStatus that SetAllStatus sends, parsed as
				// int and narrowed to byte.
				lobby.LocalUser.LocalStatus = (OnlineLobby.LocalStatus)(byte)int.Parse(resp.Args[0]);

				resp.Resolve("ok");
			});

			RegCom(ctrl, "waitstatus", resp =>
			{
				if(match == null)
				{
					resp.Reject(new Exception("Not in a match"));
					return;
				}

				var status = (OnlineLobby.LocalStatus)(byte)int.Parse(resp.Args[0]);

				// Runs WaitAllStatus as a job over this client's copy of the match users. A
				// timeout rejects the response through onFail.
				SlapNetMessagePump.RunCoroutineJob(() => WaitAllStatus(status, err =>
				{
					resp.Reject(new Exception(err));
				}))
				.Then(() => { resp.Resolve("ok"); });
			});

			// Starts answering pings before sending its own, so pings from peers are answered
			// while this client waits for pongs.
			RegCom(ctrl, "pingall", resp =>
			{
				if(match == null)
				{
					resp.Reject(new Exception("Not in a match"));
					return;
				}

				var om = match.RealMatch;
				RespondToPings(om);
				PingAll(om).Then(() => resp.Resolve("ok"), resp.Reject);
			});

			// Clears respondingToPings, which stops PingResponder after pingall and the frame
			// sender after matchall.
			RegCom(ctrl, "endping", resp =>
			{
				EndPingResponse();
				resp.Resolve("ok");
			});

			// Registers record-only ping tags without sending pings; SendMatchFrames resolves each
			// tag when that peer's last frame arrives. Frames and step arrive as decimal strings.
			RegCom(ctrl, "matchall", resp =>
			{
				if(match == null)
				{
					resp.Reject(new Exception("Not in a match"));
					return;
				}

				var om = match.RealMatch;
				var frames = int.Parse(resp.Args[0]);
				var step = int.Parse(resp.Args[1]);

				PingAll(om, true).Then(() => resp.Resolve("ok"), resp.Reject);
				DoSendMatchFrames(om, frames, step);
			});
		}

		void ServerGotRemote(List<RemoteControl> clients)
		{
			Print("Starting tests; hold ESC to cancel");

			StartCoroutine(ServerTest(clients));
		}

		/// <summary>
		/// Starts every client job at once. Result index i belongs to clients[i], which
		/// VerifyResults uses in its error text.
		/// </summary>
		static Job<T[]> ForAllClients<T>(List<RemoteControl> clients, Func<RemoteControl, Job<T>> f)
		{
			var jobs = new Job<T>[clients.Count];
			for(int i = 0; i < clients.Count; i++)
			{
				jobs[i] = f(clients[i]);
			}
			return Job.All(jobs);
		}

		static void ForEach<T>(List<T> list, Action<T> f)
		{
			foreach(var it in list)
			{
				f(it);
			}
		}

		/// <summary>
		/// True only when the reply starts with "ok", so both "ok" and "ok:17" pass.
		/// </summary>
		static bool VerifyResult(string r)
		{
			return r.IndexOf("ok") == 0;
		}

		static void VerifyResults(string[] res)
		{
			for(int i = 0; i < res.Length; i++)
			{
				if(!VerifyResult(res[i]))
				{
					throw new Exception("Unexpected response, client " + i + ": " + res[i]);
				}
			}
		}

		/// <summary>
		/// Recreate returns a new match, which replaces the field before the returned job
		/// completes.
		/// </summary>
		Job RestartMatch(OnlineLobby.Match m)
		{
			return m.Recreate().Then(nm => { match = nm; });
		}

		void ErrorEnd(string msg)
		{
			PrintError(msg);
			Cleanup();
		}

		/// <summary>
		/// Runs check before each frame and subtracts deltaTime after the yield. It reports a
		/// TimeoutException only if check never passed; onError may be null.
		/// </summary>
		static IEnumerator CheckOrTimeout(float timeout, Func<bool> check, Action<Exception> onError)
		{
			while(timeout > 0)
			{
				if(check())
					yield break;

				yield return null;

				timeout -= Time.deltaTime;
			}

			if(onError != null)
				onError(new System.TimeoutException("Timeout"));
		}

		/// <summary>
		/// The host joins or starts a lobby and tells every client to join it by id. It then waits
		/// until the lobby holds all clients plus itself. onFail receives a message on any failure.
		/// </summary>
		IEnumerator RejoinLobby(List<RemoteControl> clients, Action<string> onFail)
		{
			yield return Job.Wait(MakeSearcher().JoinBestOrStart(OnlineLobbySearcher.SearchModeAll, OnlineLobbySearcher.DefaultStartMode("test lobby", OnlineLobby.StartMode.None)), l =>
			{
				lobby = l;
			},
			err =>
			{
				PrintError("Join error", err);
			});

			if(lobby == null)
			{
				onFail("Got no lobby");
				yield break;
			}

			Print("Got lobby, clients joining");

			yield return new WaitForSeconds(1f);

			{
				bool failed = false;
				yield return Job.Wait(SendCommands("join", clients, lobby.LobbyId.Id), err =>
				{
					failed = true;
					PrintError("Join fail", err);
				});

				if(failed)
				{
					onFail("Clients failed to join");
					yield break;
				}

                // NumUsers counts the host too, so three clients need at least 4 users.
                yield return CheckOrTimeout(TimeoutTime, () => lobby.NumUsers >= clients.Count + 1, err =>
                {
                    failed = true;
                });

				if(failed)
				{
					onFail("Test fail, client join lobby timeout");
					yield break;
				}
			}

			Print("Clients joined lobby");
		}

		/// <summary>
		/// Joins the lobby, then runs rounds until one fails, Escape is held at a round start, or
		/// all rounds finish. Every exit goes through Cleanup.
		/// </summary>
		IEnumerator ServerTest(List<RemoteControl> clients)
		{
			{
				string failMsg = null;

                yield return RejoinLobby(clients, err => { failMsg = err; });

				if(failMsg != null)
				{
					ErrorEnd(failMsg);
					yield break;
				}
			}

			const int rounds = 1000;
			for(int i = 1; i <= rounds; i++)
			{
				if(Input.GetKey(KeyCode.Escape))
				{
					ErrorEnd("Aborting test");
					yield break;
				}

				Print("Round "+i+" / "+rounds);

				string failMsg = null;
				// Random.value lies in [0,1], so about 75% of rounds keep the match for a rematch
				// and about 12.5% leave and rejoin the lobby.
				bool rematch = UnityEngine.Random.value > 0.25f;
				bool rejoin = UnityEngine.Random.value < 0.125f;
				yield return ServerTestRound(clients, i, rematch, rejoin, err => { failMsg = err; });
				if(failMsg != null)
				{
					ErrorEnd(failMsg);
					yield break;
				}
			}

			Print("Test end");
			Cleanup();
		}

		/// <summary>
		/// One full match cycle. The host creates or recreates the match, then locks it, steps
		/// statuses, runs the frame exchange, and finally leaves or keeps the match and possibly
		/// the lobby. onFail gets a message and the coroutine stops at the first failure.
		/// </summary>
		IEnumerator ServerTestRound(List<RemoteControl> clients, int round, bool rematch, bool rejoin, Action<string> onFail)
		{
			if(match == null)
			{
				Print("Starting match");

				var players = clients.Count + 1;

				// The creator rotates by round. With 2 clients, players is 3: round 1 picks client
				// 1, round 2 gives 2 ≥ 2 so the host creates, and round 3 picks client 0.
				int creator = round % players;

				if(creator >= clients.Count)
				{
					var rules = lobby.Rules;
					rules.players = (byte)players;

					OnlineLobby.MatchRequestBuilder mb = new OnlineLobby.MatchRequestBuilder();
					mb = mb.Rules(rules);
					mb = mb.Mode(OnlineLobby.Match.RequestMode.Creating);

					var mt = lobby.RequestMatch(mb);
					yield return Job.Wait(mt.Job, m =>
					{
						match = m;
					},
					err =>
					{
						PrintError("Match error", err);
					});

					if(match == null)
					{
						onFail("Test fail");
						yield break;
					}

					var id = match.MatchId.ToString();
					Print("Got match " + id + " (" + match.UniqueId + "), clients joining");

					{
						bool failed = false;
						yield return Job.Wait(SendCommands("joinmatch", clients, id), err =>
						{
							failed = true;
							PrintError("Join match error", err);
						});

						if(failed)
						{
							onFail("Test fail");
							yield break;
						}
					}
				}
				else
				{
					// The client replies "ok:<id>", and the id after the colon becomes this job's
					// result.
					var cjob = clients[creator].SendCommand("startmatch", players.ToString()).Then(res =>
					{
						if(!VerifyResult(res))
						{
							throw new Exception("Unexpected result: " + res);
						}

						var ms = res.Split(':');
						return int.Parse(ms[1]);
					});

					int matchId = -1;
					yield return Job.Wait(cjob, id =>
					{
						matchId = id;
					}, err =>
					{
						PrintError("Client create error", err);
					});

					if(matchId == -1)
					{
						onFail("Test fail");
						yield break;
					}

					// Cleared so the RequestMatch callback below is the only source of the new
					// match.
					match = null;

					var lob = lobby;
					var job0 = lob.RequestMatch(lobby.MakeRequestBuilder().SpecificMatch(matchId)).Job.Then(m => { match = m; });

					// The creator already holds the match, so only the other clients get joinmatch
					// while the host joins in parallel.
					var job1 = SendCommandsExcept(creator, "joinmatch", clients, matchId.ToString());

					yield return Job.Wait(Job.AllParams(job0, job1), err =>
					{
						PrintError("Join error", err);
					});
				}
			}
			else
			{
				Print("Restarting match");

				// The old reference is kept so the recreated match can be checked to be a
				// different object.
				var old = match;
				match = null;

				Job totJob;
				// Every third round runs the host restart and each client's rejoin one after
				// another, in shuffled order.
				if(round % 3 == 0)
				{
					Print("Restart in random sequence");

					var seq = new List<Func<Job>>();
					seq.Add(() => RestartMatch(old));
					// Each lambda captures its own cli, because ForEach passes a fresh parameter
					// per call.
					ForEach(clients, cli => { seq.Add(() => SendCommand(cli, "rejoin")); });

					Shuffle(seq, ShuffleRNG);

					totJob = Job.Resolved();
					// Each step is chained with Then, so a step starts only after the previous one
					// resolved; any rejection skips the rest.
					ForEach(seq, rf => { totJob = totJob.Then(() => rf()); });
					totJob = JobOrTimeout(totJob, TimeoutTime);
				}
				else if(UnityEngine.Random.value < 0.5f)
				{
					Print("Server restarts first");
					var f0 = RestartMatch(old);
					// Both branches start every restart at once. They differ only in whether the
					// host call or the client commands are issued first.
					totJob = JobOrTimeout(Job.AllParams(f0, SendCommands("rejoin", clients)), TimeoutTime);
				}
				else
				{
					Print("Clients restarts first");
					totJob = JobOrTimeout(Job.AllParams(SendCommands("rejoin", clients), RestartMatch(old)), TimeoutTime);
				}

				yield return Job.Wait(totJob, err =>
				{
					PrintError("Recreate error", err);
					match = null;
				});

				if(match == null)
				{
					onFail("Test fail");
					yield break;
				}

				if(match == old)
				{
					onFail("Did not get new match");
					yield break;
				}

				Print("Rejoined match " + match.MatchId + " (" + match.UniqueId + ")");
			}

			// Even rounds wait for all users to join the match. Odd rounds go straight to locking.
			if(round % 2 == 0)
			{
				bool failed = false;
				Print("Sent join commands, waiting for users...");
				yield return CheckOrTimeout(TimeoutTime, () => match.NumUsers >= clients.Count + 1, err => { failed = true; });

				if(failed)
				{
					onFail("Client join timeout");
					yield break;
				}
			}
			else
			{
				Print("Ignore join wait");
			}

			{
				Print("Locking match...");

				// The host lock and the client locks run in parallel, and both must succeed.
				var j0 = match.Lock().Then(om =>
				{
					Print("Server match locked");
				});
				var j1 = JobOrTimeout(SendCommands("lockmatch", clients), TimeoutTime);

				bool failed = false;
				yield return Job.Wait(Job.AllParams(j0, j1), err =>
				{
					failed = true;
					PrintError("Lock error", err);
				});

				if(failed)
				{
					onFail("Test fail");
					yield break;
				}
			}

			Print("All locked");

			{
				string failMsg = null;
				yield return SetAllStatus(OnlineLobby.LocalStatus.Loading, clients, msg => { failMsg = msg; });
				if(failMsg != null)
				{
					onFail(failMsg);
					yield break;
				}
				// Rounds divisible by 3 skip the wait for Loading; Loaded is always awaited below.
				if(round % 3 != 0)
				{
					yield return WaitAllStatus(OnlineLobby.LocalStatus.Loading, msg => { failMsg = msg; });
					if(failMsg != null)
					{
						onFail(failMsg);
						yield break;
					}
				}
				else
				{
					Print("Ignore wait Loading status");
				}
			}

			{
				string failMsg = null;
				yield return SetAllStatus(OnlineLobby.LocalStatus.Loaded, clients, msg => { failMsg = msg; });
				if(failMsg != null)
				{
					onFail(failMsg);
					yield break;
				}

				yield return WaitAllStatus(OnlineLobby.LocalStatus.Loaded, msg => { failMsg = msg; });
				if(failMsg != null)
				{
					onFail(failMsg);
					yield break;
				}

				// Each client waits, under its own TimeoutTime, until every match user reports
				// Loaded.
				yield return Job.Wait(SendCommands("waitstatus", clients, ((byte)OnlineLobby.LocalStatus.Loaded).ToString()), err => { failMsg = err.Message; });
				if(failMsg != null)
				{
					onFail(failMsg);
					yield break;
				}
			}

			{
				Print("Simulating match");

				string failMsg = null;
				// 18000 frames sent in batches of 50 make 360 batches per match.
				yield return LongSimulateMatch(clients, 18000, 50, msg => { failMsg = msg; });
				if(failMsg != null)
				{
					onFail(failMsg);
					yield break;
				}
			}

			Print("Match over");

			// Without a rematch, the host goes Idle, cancels its wait and clears the match while
			// every client sends leavematch. A rematch keeps the match for the restart branch next
			// round.
			if(!rematch)
			{
				Print("Leaving match");

				bool failed = false;

				lobby.LocalUser.LocalStatus = OnlineLobby.LocalStatus.Idle;
				var mx = match.CancelWait();
				match = null;

				var j = Job.AllParams(mx, SendCommands("leavematch", clients));
				yield return Job.Wait(j, err =>
				{
					failed = true;
					PrintError("Leave match error", err);
				});

				if(failed)
				{
					onFail("Test fail");
					yield break;
				}
			}

			{
				string failMsg = null;
				yield return SetAllStatus(OnlineLobby.LocalStatus.Idle, clients, msg => { failMsg = msg; });
				if(failMsg != null)
				{
					onFail(failMsg);
					yield break;
				}
				// The Idle wait reads the match's users, so it is skipped after leaving the match
				// and on every fourth round.
				if(round % 4 != 0 && match != null)
				{
					yield return WaitAllStatus(OnlineLobby.LocalStatus.Idle, msg => { failMsg = msg; });
					if(failMsg != null)
					{
						onFail(failMsg);
						yield break;
					}
				}
				else
				{
					Print("Ignore wait Idle status");
				}
			}

			// The host and clients leave in parallel. Then RejoinLobby forms a new lobby, and the
			// next round starts from a null match.
			if(rejoin)
			{
				Print("Leaving lobbies");

				Job f0 = SendCommands("leave", clients);
				Job f1 = lobby.Leave().Then(res =>
				{
					lobby = null;
					match = null;
				});

				string failMsg = null;
				yield return Job.Wait(Job.AllParams(f0, f1), err => { failMsg = err.Message; });
				if(failMsg != null)
				{
					onFail(failMsg);
					yield break;
				}

				yield return RejoinLobby(clients, err => { failMsg = err; });
				if(failMsg != null)
				{
					onFail(failMsg);
					yield break;
				}
			}
		}

		/// <summary>
		/// A short match check: both sides answer pings, every peer is pinged once, and then the
		/// responders are stopped.
		/// </summary>
		IEnumerator SimulateMatch(List<RemoteControl> clients, Action<string> onFail)
		{
			var om = match.RealMatch;

			RespondToPings(om);

			var jobs = new List<Job>() {
				PingAll(om),
				SendCommands("pingall", clients)
			};

			yield return Job.Wait(JobOrTimeout(Job.All(jobs), TimeoutTime), err => { onFail(err.Message); });

			EndPingResponse();

			yield return Job.Wait(SendCommands("endping", clients), err => { onFail(err.Message); });
		}

		/// <summary>
		/// The host starts its own frame sender and record-only ping tags, and each client does the
		/// same through matchall. Everything must finish within 300 seconds before the senders are
		/// stopped.
		/// </summary>
		IEnumerator LongSimulateMatch(List<RemoteControl> clients, int frames, int step, Action<string> onFail)
		{
			var om = match.RealMatch;

			DoSendMatchFrames(om, frames, step);

			List<Job> jobs = new List<Job>()
			{
				PingAll(om, true),
				SendCommands("matchall", clients, frames.ToString(), step.ToString())
			};

			yield return Job.Wait(JobOrTimeout(Job.All(jobs), 300f), err => { onFail(err.Message); });

			EndSendMatchFrames();

			yield return Job.Wait(SendCommands("endping", clients), err => { onFail(err.Message); });
		}

		/// <summary>
		/// Length check first, then element by element, so arrays of different sizes never index
		/// out of range.
		/// </summary>
		static bool BytesEqual(byte[] a, byte[] b)
		{
			if(a.Length != b.Length)
				return false;

			for(int i = 0; i < a.Length; i++)
			{
				if(a[i] != b[i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// The local user resolves at once. Any other user gets a fresh tag under its id that later
		/// code resolves or rejects. recordOnly registers the tag without sending a ping.
		/// </summary>
		Job SendPing(OnlineLobby.User user, bool recordOnly)
		{
			if(user.IsLocal)
			{
				return Job.Resolved();
			}

			var tag = new JobTag();

			pingResponse[user.Id] = tag;

			if(!recordOnly)
				user.Connection.Send(PingBytes, reliable: true);

			return tag.Job;
		}

		/// <summary>
		/// A user counts only once its connection is active and its connection ping has resolved.
		/// </summary>
		bool HasConnections(List<OnlineLobby.User> users)
		{
			foreach(var user in users)
			{
				if(!user.Connection.Active || !user.Connection.ResolvedPing)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Collects every remote player and spectator, then polls each frame until all have ready
		/// connections. There is no time limit.
		/// </summary>
		IEnumerator DoEnsureConnections(OnlineMatch om)
		{
			var users = new List<OnlineLobby.User>();
			foreach(var u in om.Users)
			{
				if(!u.LobbyUser.IsLocal)
				{
					users.Add(u.LobbyUser);
				}
			}
			foreach(var spec in om.Spectators)
			{
				if(!spec.IsLocal)
				{
					users.Add(spec);
				}
			}

			if(HasConnections(users))
			{
				Print("Has connections to all " + users.Count + " users in match");
				yield break;
			}

			Print("Waiting for connections to " + users.Count + " users");
			while(true)
			{
				if(HasConnections(users))
				{
					break;
				}
				yield return null;
			}
			Print("Got connections to all users");
		}

		Job EnsureConnections(OnlineMatch om)
		{
			return SlapNetMessagePump.RunCoroutineJob(() => DoEnsureConnections(om));
		}

		/// <summary>
		/// Resolves when every remote player and spectator has resolved its tag; local users
		/// resolve at once inside SendPing.
		/// </summary>
		Job PingAll(OnlineMatch om, bool recordOnly=false)
		{
			return EnsureConnections(om).Then(() =>
			{
				var sends = new List<Job>();

				foreach(var user in om.Users)
				{
					sends.Add(SendPing(user.LobbyUser, recordOnly));
				}
				foreach(var user in om.Spectators)
				{
					sends.Add(SendPing(user, recordOnly));
				}

				return Job.All(sends);
			});
		}

		void RespondToPings(OnlineMatch om)
		{
			respondingToPings = true;

			StartCoroutine(PingResponder(om));
		}

		void EndPingResponse()
		{
			respondingToPings = false;
		}

		/// <summary>
		/// Snapshots the match connections, then reads at most one message per connection each
		/// frame. It answers pings with pongs and resolves the sender's tag on a pong. A closed
		/// connection rejects that user's tag and ends the whole responder.
		/// </summary>
		IEnumerator PingResponder(OnlineMatch om)
		{
			var all = new List<OnlineConnections.Connection>();

			foreach(var user in om.Users)
			{
				if(user.LobbyUser.Connection != null)
				{
					all.Add(user.LobbyUser.Connection);
				}
				else if(!user.LobbyUser.IsLocal)
				{
					Debug.LogError("No connection to user " + user.LobbyUser.Id.UserId);
				}
			}
			foreach(var user in om.Spectators)
			{
				if(user.Connection != null)
				{
					all.Add(user.Connection);
				}
				else if(!user.IsLocal)
				{
					Debug.LogError("No connection to user " + user.Id.UserId);
				}
			}

			while(respondingToPings)
			{
				foreach(var conn in all)
				{
					if(!conn.Active)
					{
						JobTag pr;
						if(pingResponse.TryGetValue(conn.Id, out pr))
						{
							pr.Reject(new System.Exception("Connection closed"));
						}
						Debug.LogError("Connection closed " + conn.Id.UserId);
						yield break;
					}
					byte[] msg;
					if(conn.GetMessage(out msg))
					{
						if(BytesEqual(msg, PingBytes))
						{
							conn.Send(PongBytes, reliable: true);
						}
						else if(BytesEqual(msg, PongBytes))
						{
							JobTag pr;
							if(pingResponse.TryGetValue(conn.Id, out pr))
							{
								pr.Resolve();
							}
						}
						else
						{
							Debug.LogWarning("Received unknown message: " + Encoding.UTF8.GetString(msg));
						}
						// Ping, pong and unknown messages are all recycled after handling.
						conn.RecycleMessage(msg);
					}
				}
				yield return null;
			}
		}

		/// <summary>
		/// Reuses respondingToPings, so EndPingResponse and EndSendMatchFrames stop this sender
		/// alike.
		/// </summary>
		void DoSendMatchFrames(OnlineMatch om, int targetFrames, int step)
		{
			respondingToPings = true;

			StartCoroutine(SendMatchFrames(om, targetFrames, step));
		}

		void EndSendMatchFrames()
		{
			respondingToPings = false;
		}

		static bool AllEqual(bool[] list, bool v)
		{
			for(int i = 0; i < list.Length; i++)
			{
				if(list[i] != v)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Checks the half-open range [from, to); an empty range returns true.
		/// </summary>
		static bool HasRange(int from, int to, HashSet<int> set)
		{
			for(int i = from; i < to; i++)
			{
				if(!set.Contains(i))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Lists the numbers in [from, to) that are absent from the set, in ascending order.
		/// </summary>
		static List<int> GetMissing(int from, int to, HashSet<int> set)
		{
			var lst = new List<int>();
			for(int i = from; i < to; i++)
			{
				if(!set.Contains(i))
				{
					lst.Add(i);
				}
			}
			return lst;
		}

		static string JoinList<T>(List<T> list)
		{
			string str = "";

			bool first = true;
			foreach(var obj in list)
			{
				if(!first)
					str += ", ";
				first = false;

				str += obj;
			}
			return str;
		}

		/// <summary>
		/// A frame message is this byte, the ASCII tag "frame" and an Int32 frame number. A resend
		/// request is the other byte, a variable-length count and that many Int32 frame numbers.
		/// </summary>
		const byte FrameMessage_MagicByte = 10;
		const byte ResendFrameMessage_Type = 11;

		/// <summary>
		/// Runs the same way on host and clients. Each side sends a batch of step frames to every
		/// peer, then waits until it has received the same batch from each peer before sending the
		/// next. It requests resends every 2 seconds and gives up after 10 seconds without
		/// completing a batch.
		/// </summary>
		IEnumerator SendMatchFrames(OnlineMatch om, int targetFrames, int step)
		{
			yield return Job.Wait(EnsureConnections(om), null);

			var all = new List<OnlineConnections.Connection>();
			foreach(var u in om.Users)
			{
				if(u.LobbyUser.Connection != null)
				{
					all.Add(u.LobbyUser.Connection);
				}
				else if(!u.LobbyUser.IsLocal)
				{
					Debug.LogError("No connection to user " + u.LobbyUser.Id.UserId);
				}
			}
			foreach(var u in om.Spectators)
			{
				if(u.Connection != null)
				{
					all.Add(u.Connection);
				}
				else if(!u.IsLocal)
				{
					Debug.LogError("No connection to user " + u.Id.UserId);
				}
			}

			// gotFrames is reset every batch, while ranges keep every frame number received from
			// each peer across all batches.
			var gotFrames = new bool[all.Count];
			var ranges = new List<HashSet<int>>();
			foreach(var conn in all)
			{
				ranges.Add(new HashSet<int>());
			}

			FastInStream stream = new FastInStream();
			FastOutStream outStream = new FastOutStream(32);

			// Raised so message draining runs more often during the exchange; the old rate is
			// restored at normal exit.
			int oldFps = Application.targetFrameRate;
			Application.targetFrameRate = 120;

			int currFrame = 0;
			var timer = System.Diagnostics.Stopwatch.StartNew();
			int sent = 0;
			int recv = 0;
			int resends = 0;

			while(respondingToPings)
			{
				// With step 50 and target 18000, batches cover [0,50), [50,100) and so on. The
				// last is [17950,18000), after which currFrame equals targetFrames and the loop
				// ends.
				int start = currFrame;
				currFrame += step;
				int end = Mathf.Min(targetFrames, currFrame);

				// currFrame / step is the batch count, so every tenth batch prints elapsed
				// seconds, messages sent and received per second, and total resend requests.
				if(currFrame / step % 10 == 0)
				{
					var t = timer.Elapsed.TotalSeconds;
					var ss = sent / t;
					var rs = recv / t;
					Print(t.ToString("N2")+": "+currFrame+"; "+ss.ToString("N3") + ", "+rs.ToString("N3") + "; "+resends);
				}

				for(int i = 0; i < gotFrames.Length; i++)
				{
					gotFrames[i] = false;
				}

				for(int i = start; i < end; i++)
				{
					outStream.Clear();
					outStream.Write(FrameMessage_MagicByte);
					outStream.WriteAscii("frame");
					outStream.Write(i);

					var msg = outStream.ToArray();

					foreach(var conn in all)
					{
						conn.Send(msg, reliable: true);
						sent++;
					}
				}

				float timeout = 10f;
				float resendTimeout = 2f;

				while(respondingToPings)
				{
					for(int connIndex = all.Count-1; connIndex >= 0; connIndex--)
					{
						var conn = all[connIndex];
						var rangeSet = ranges[connIndex];

						JobTag pr;
						pingResponse.TryGetValue(conn.Id, out pr);

						if(!conn.Active)
						{
							pr.Reject(new System.Exception("Connection closed " + currFrame));
							Debug.LogError("Connection closed " + currFrame + ": " + conn.Id.UserId);
							yield break;
						}

						byte[] msg;
						// Drains every queued message. It breaks out early once this peer's batch
						// is complete, leaving later messages for the next pass.
						while(conn.GetMessage(out msg))
						{
							stream.Assign(msg);

							var type = stream.ReadByte();
							if(type == FrameMessage_MagicByte)
							{
								recv++;
								var tag = stream.ReadAscii();
								var frame = stream.ReadInt32();
								// The fields are read from the buffer before it is recycled.
								conn.RecycleMessage(msg);

								// Frame info message
								if(tag != "frame")
								{
									Debug.LogWarning("Got invalid frame tag " + conn.Id.UserId + ": " + tag);
									yield break;
								}
								else
								{
									rangeSet.Add(frame);

									// A peer's batch is complete when every frame in [start, end)
									// has arrived; earlier frames stay in the set.
									if(HasRange(start, end, rangeSet))
									{
										// The final frame resolves the record-only tag PingAll
										// created for this peer, which completes the caller's
										// PingAll job.
										if(rangeSet.Contains(targetFrames-1))
										{
											pr.Resolve();
										}
										gotFrames[connIndex] = true;
										break;
									}
								}
							}
							else if(type == ResendFrameMessage_Type)
							{
								var len = (int)stream.ReadVariableUInt32();
								var frames = new List<int>();
								while(len-- > 0)
								{
									frames.Add(stream.ReadInt32());
								}
								conn.RecycleMessage(msg);

								Print("Resend " + JoinList(frames) + " to " + conn.Id.UserId);

								var outFrames = new List<int>();
								foreach(var f in frames)
								{
									// Frames at or beyond end have not been sent in this batch
									// yet, so they are only logged, not resent.
									if(f >= end)
									{
										outFrames.Add(f);
									}
									else
									{
										outStream.Clear();
										outStream.Write(FrameMessage_MagicByte);
										outStream.WriteAscii("frame");
										outStream.Write(f);

										var fm = outStream.ToArray();
										conn.Send(fm, reliable: true);
									}
								}

								if(outFrames.Count > 0)
								{
									Debug.LogWarning("Request out of range (" + start + ", " + end + ") frames " + JoinList(outFrames));
								}
							}
							else
							{
								conn.RecycleMessage(msg);
								Debug.LogWarning("Unknown message type " + type);
							}
						}
					}

					// Every peer has its batch, so the next batch may be sent.
					if(AllEqual(gotFrames, true))
						break;

					yield return null;

					// The resend fires when the countdown crosses zero and then restarts at 2
					// seconds, so requests go out at about 2, 4, 6 and 8 seconds.
					var prevResendTimeout = resendTimeout;
					resendTimeout -= Time.deltaTime;
					if(prevResendTimeout >= 0 && resendTimeout < 0)
					{
						resendTimeout = 2f;

						for(int connIndex = all.Count - 1; connIndex >= 0; connIndex--)
						{
							var conn = all[connIndex];
							var rangeSet = ranges[connIndex];

							if(!gotFrames[connIndex])
							{
								var missing = GetMissing(start, end, rangeSet);
								Print("Request resend " + JoinList(missing) + " from " + conn.Id.UserId);

								outStream.Clear();
								outStream.Write(ResendFrameMessage_Type);
								outStream.WriteVariableUInt32((uint)missing.Count);
								foreach(var f in missing)
								{
									outStream.Write(f);
								}
								var fm = outStream.ToArray();
								conn.Send(fm, reliable: true);
								resends++;
							}
						}
					}

					// After 10 seconds in one batch, every peer's tag is rejected and the missing
					// frames are logged per peer.
					timeout -= Time.deltaTime;
					if(timeout < 0f)
					{
						Debug.LogError("Simulation error");

						for(int connIndex = 0; connIndex < all.Count; connIndex++)
						{
							var conn = all[connIndex];
							var rangeSet = ranges[connIndex];

							JobTag pr;
							pingResponse.TryGetValue(conn.Id, out pr);
							pr.Reject(new Exception("Simulation error"));

							if(!gotFrames[connIndex])
							{
								var range = GetMissing(start, end, rangeSet);
								Debug.LogError(conn.Id.UserId + " missing frames " + JoinList(range));
							}
							else
							{
								Debug.Log(conn.Id.UserId + " has frames in range");
							}
						}
						yield break;
					}
				}

				// Clearing the flag here also ends a PingResponder that is still running on this
				// side.
				if(currFrame >= targetFrames)
				{
					respondingToPings = false;
					break;
				}
			}

			Print("Simulation over");

			Application.targetFrameRate = oldFps;
		}

		/// <summary>
		/// Sets the host's own status first, then sends its byte value to every client; onFail gets
		/// "Test fail" if any client rejects.
		/// </summary>
		IEnumerator SetAllStatus(OnlineLobby.LocalStatus status, List<RemoteControl> clients, Action<string> onFail)
		{
			Print("Set status " + status + "; " + Time.frameCount);

			lobby.LocalUser.LocalStatus = status;
			var str = ((byte)status).ToString();

			bool failed = false;
			yield return Job.Wait(SendCommands("setstatus", clients, str), err =>
			{
				failed = true;
				PrintError("Set status error", err);
			});

			if(failed)
			{
				onFail("Test fail");
				yield break;
			}
		}

		/// <summary>
		/// Snapshots the match users once, then waits up to TimeoutTime until each one reports the
		/// given status.
		/// </summary>
		IEnumerator WaitAllStatus(OnlineLobby.LocalStatus status, Action<string> onFail)
		{
			Print("WaitAllStatus " + status);

			var list = new List<OnlineLobby.User>();
			match.GetUsers(list);

			bool failed = false;

			yield return CheckOrTimeout(TimeoutTime, () =>
			{
				foreach(var user in list)
				{
					if(user.LocalStatus != status)
					{
						return false;
					}
				}

				return true;
			},
			err =>
			{
				failed = true;
			});

			if(failed)
			{
				onFail("WaitAll status timeout");
			}
		}

		/// <summary>
		/// Wraps a handler so it runs on the Unity thread and prints the command name. Any thrown
		/// exception, such as int.Parse on a missing argument, becomes a rejected reply.
		/// </summary>
		void RegCom(RemoteControl ctrl, string cmd, Action<IResponder> f)
		{
			ctrl.RegisterCommand(cmd, resp =>
			{
				SlapNet.RunOnUnityThread(() =>
				{
					try
					{
						Print(cmd);
						f(resp);
					}
					catch(Exception err)
					{
						resp.Reject(err);
					}
				});
			});
		}

		/// <summary>
		/// Fails when the single client's reply does not start with "ok".
		/// </summary>
		Job SendCommand(RemoteControl client, string cmd, params string[] args)
		{
			return client.SendCommand(cmd, args).Then(SlapNet.PushToUnityThread).Then(res =>
			{
				if(!VerifyResult(res))
				{
					throw new System.Exception("Unexpected response: " + res);
				}
			});
		}

		/// <summary>
		/// Sends to all clients in parallel. It fails on the first rejection or on any reply
		/// without the "ok" prefix.
		/// </summary>
		Job SendCommands(string cmd, List<RemoteControl> clients, params string[] args)
		{
			return ForAllClients(clients, cli => cli.SendCommand(cmd, args))
				.Then(SlapNet.PushToUnityThread)
				.Then(res => VerifyResults(res));
		}

		/// <summary>
		/// Copies the list before removing, so the caller's list is untouched. Excluding index 1
		/// from [A, B, C] sends to [A, C].
		/// </summary>
		Job SendCommandsExcept(int except, string cmd, List<RemoteControl> clients, params string[] args)
		{
			var clis = new List<RemoteControl>(clients);
			clis.RemoveAt(except);
			return SendCommands(cmd, clis, args);
		}

		/// <summary>
		/// The tag gets the wrapped job's outcome and, after timeout seconds, a TimeoutException
		/// rejection; the timer keeps running when the job finishes first.
		/// </summary>
		static Job<T> JobOrTimeout<T>(Job<T> job, float timeout)
		{
			var tag = new JobTag<T>();

			job.Then(tag.Resolve, tag.Reject);

			SlapNetMessagePump.Wait(timeout).Then(() => tag.Reject(new System.TimeoutException("Timeout")));

			return tag.Job;
		}

		static Job JobOrTimeout(Job job, float timeout)
		{
			var tag = new JobTag();

			job.Then(tag.Resolve, tag.Reject);

			SlapNetMessagePump.Wait(timeout).Then(() => tag.Reject(new System.TimeoutException("Timeout")));

			return tag.Job;
		}

		/// <summary>
		/// Resolves with both results once the second job completes. Interlocked keeps the shared
		/// countdown correct if the callbacks run on different threads, and either job's failure
		/// goes to reject.
		/// </summary>
		static Job<Tuple<T, U>> Both<T, U>(Job<T> job0, Job<U> job1)
		{
			return new Job<Tuple<T, U>>((resolve, reject) =>
			{
				int remaining = 2;

				T tRes = default(T);
				U uRes = default(U);

				job0.Done(t =>
				{
					tRes = t;
					if(Interlocked.Decrement(ref remaining) <= 0)
					{
						resolve(new Tuple<T, U>(tRes, uRes));
					}
				},
				reject);
				job1.Done(u =>
				{
					uRes = u;
					if(Interlocked.Decrement(ref remaining) <= 0)
					{
						resolve(new Tuple<T, U>(tRes, uRes));
					}
				},
				reject);
			});
		}

		/// <summary>
		/// Fisher–Yates shuffle in place that returns the same list. For three items, n=2 swaps
		/// index 2 with a random index in 0..2, then n=1 swaps index 1 with index 0 or 1.
		/// </summary>
		static List<T> Shuffle<T>(List<T> list, System.Random rng)
		{
			var n = list.Count;
			while(n > 1)
			{
				n--;
				var k = rng.Next(n + 1);
				var value = list[k];
				list[k] = list[n];
				list[n] = value;
			}
			return list;
		}
	}
}
