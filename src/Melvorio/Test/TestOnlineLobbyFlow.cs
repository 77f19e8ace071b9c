/*
 * Runs an end-to-end check of online lobby and match behaviour between two running copies of the
 * app. The copy in the Unity editor acts as the test server and runs an ordered list of tests,
 * while a built player connects back over RemoteControlTest and carries out named commands sent to
 * it. Both sides first connect to the network, then link their remote-control channel. The server
 * drives the remote with commands, waits for lobby events under timeouts and checks the shared
 * fields lobby, remoteUser and match, which each test relies on earlier tests having set. The full
 * list is run five times through an OnlinePump signal, then Cleanup leaves the lobby and closes
 * connections, while every message is logged and shown as on-screen text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Quatevik.Async;
using SlapNetwork;


namespace Melvorio.Test {

	public class TestOnlineLobbyFlow : MonoBehaviour {
		/// <summary>
		/// Template text object that is hidden at start and cloned once per printed message.
		/// </summary>
		public Text msgText;
		/// <summary>
		/// Once more clones than this exist, the oldest ones are destroyed.
		/// </summary>
		public int maxTexts = 10;

		/// <summary>
		/// Clones in creation order, so dequeuing removes the oldest message first.
		/// </summary>
		Queue<Text> activeTexts = new Queue<Text>();

		IClient networkClient;
		OnlineConnections connections;
		OnlineBlockList blockList;
		/// <summary>
		/// Only set on the player side, and GotLog forwards logs only while it is non-null.
		/// </summary>
		RemoteControlTest.RemoteControl currentRemote;
		/// <summary>
		/// Null whenever no lobby is joined; AssertLobby and the tests depend on this.
		/// </summary>
		OnlineLobby lobby;

		static OnlineLobby.CharacterSetup TestChar = new OnlineLobby.CharacterSetup(2, 1, 3);
		static OnlineLobby.StageSetup TestStage = new OnlineLobby.StageSetup(5);

		/// <summary>
		/// Server side only: the peer user captured by the "connect user" test and compared against
		/// in later tests.
		/// </summary>
		OnlineLobby.User remoteUser;
		/// <summary>
		/// On each side this tracks the match that side is currently in, and AssertMatch checks it
		/// before match commands.
		/// </summary>
		OnlineLobby.Match match;

		/// <summary>
		/// Hooked to the threaded log callback, so it may be called off the Unity thread.
		/// </summary>
		void GotLog(string logString, string stackTrace, LogType type) {
			if (currentRemote != null) {
				currentRemote.SendLog( logString, stackTrace, type);
			}
		}

		/// <summary>
		/// Timeouts here are WaitForSeconds coroutines, so at 15 frames per second they resume only
		/// on frame boundaries, roughly every 67 ms.
		/// </summary>
		void Start() {
			if (msgText != null) {
				msgText.gameObject.SetActive(false);
			}

			Application.targetFrameRate = 15;
			// Log forwarding is only hooked up in a built player; OnDestroy unhooks it under the
			// same condition.
			if (!Application.isEditor) {
				Application.logMessageReceivedThreaded += GotLog;
			}
			// The connected client is pushed to the Unity thread first so the next continuation,
			// which creates the lobby helpers, runs there.
			SlapNet.GetNetwork().Connect(SlapNet.GetPlatform(), new ConnectParams()).Then(c => {

				return SlapNet.PushToUnityThread(c);

			}).Then(c => {

				networkClient = c;
				connections = new OnlineConnections(c);
				blockList = new OnlineBlockList();

				// The editor becomes the test server, and the player connects to it as the remote
				// target, using the same two ports in swapped order.
				if (Application.isEditor) {

					// The server resolves once started, then WaitForRemote resolves when the
					// player side has connected.
					RemoteControlTest.StartServer(9099, 10099).Then(server => {
						Print("Test server started, waiting for remote control target");
						return server.WaitForRemote();
					}).Then(remote => {
						ServerGotRemote(remote);

					}, err => {
						PrintError("Error setting up server", err);
					});

				} else {

					RemoteControlTest.ConnectRemote(10099, 9099).Then(remote => {
						ClientGotRemote(remote);

					}, err => {
						PrintError("Error setting up client", err);
					});
				}
			});
		}

		void OnDestroy() {
			if (!Application.isEditor) {
				Application.logMessageReceivedThreaded -= GotLog;
			}
		}

		/// <summary>
		/// The lobby is left before connections are closed; every field is nulled so later calls
		/// see a clean state.
		/// </summary>
		void Cleanup() {
			Print("Cleanup");
			if (lobby != null) {
				lobby.Leave();
				lobby = null;
			}

			remoteUser = null;
			match = null;

			if (connections != null) {
				connections.Close();
				connections = null;
			}
		}

		/// <summary>
		/// Joins the best matching lobby or starts one called "Test lobby"; the result is also
		/// stored in lobby so later tests and commands can use it.
		/// </summary>
		Job<OnlineLobby> StartLobby() {
			Print("Looking for lobbies...");
			var searcher = new OnlineLobbySearcher(networkClient, connections, blockList);
			// Only lobbies with this id
			searcher.AddExclusiveId("testing");
			return searcher.JoinBestOrStart(OnlineLobbySearcher.SearchModeAll, OnlineLobbySearcher.DefaultStartMode("Test lobby")).Then(l => lobby = l);
		}

		/// <summary>
		/// Builds the ordered test list, and the order matters, because tests read lobby,
		/// remoteUser and match as left by earlier ones.
		/// </summary>
		private void ServerGotRemote(RemoteControlTest.RemoteControl ctrl) {
			Print("Got remote target");

			var tests = new Tests(this);
			
			// After the lobby is joined, waits briefly through the message pump before the next
			// test.
			tests.Add("start lobby", () => StartLobby().Then(l => SlapNetwork.Impl.SlapNetMessagePump.Wait(1)));
			// The listener is registered before SetPlayerSetup so the update event it raises
			// cannot be missed; the check reads the local user's setup again to confirm character
			// 2 stuck.
			tests.Add("set own data", (resolve, reject) => {
				var user = lobby.LocalUser;
				ExpectEvent<OnlineLobby.User>(lobby, "OnUserUpdate", 1, (u) => {
					if (user.GetPlayerSetup(0).character.character == 2) {
						resolve();
					} else {
						reject(new Exception("User data not updated correctly"));
					}
				}, reject);
				var setup = user.GetPlayerSetup(0);
				setup.character.character = 2;
				user.SetPlayerSetup(0, setup);
			});

			tests.Add("connect user", () => {
				// Listening for the join starts before the remote is told to join, and the remote
				// is sent the expected role "client" and this lobby's id so it can check it
				// entered the same lobby as a non-owner.
				var f0 = WaitEvent<OnlineLobby.User>(lobby, "OnUserJoined", 5).Then(u => {
					remoteUser = u;

					if (u == lobby.LocalUser) {
						throw new Exception("User was self???");
					}

					if (u.IsLocal) {
						throw new Exception("User was local???");
					}

					if (!LobbyHasUser(u)) {
						throw new Exception("User not added to lobby userlist");
					}

					if (object.Equals(u.Id, lobby.LocalUser.Id)) {
						throw new Exception("User and local user has same id");
					}
				});
				var f1 = SendCommand(ctrl, "join", "client", lobby.LobbyId.Id);
				return Both(f0, f1);
			});

			// The data may already have arrived, so the property is checked first; otherwise it
			// waits for an update that passes the predicate, and updates that fail it are ignored.
			tests.Add("get user (avatar)/melvorio", () => {
				if (remoteUser.Melvorio != null) {
					return Job.Resolved();
				}
				return WaitEvent<OnlineLobby.User>(lobby, "OnUserUpdate", 10, u => u.Melvorio != null).Then(DoNowt<OnlineLobby.User>);
			});

			tests.Add("get user connection", () => {
				if (remoteUser.Connection.Active) {
					return Job.Resolved();
				}
				return WaitEvent<OnlineLobby.User>(lobby, "OnUserUpdate", 10, u => u.Connection.Active).Then(DoNowt<OnlineLobby.User>);
			});

			// Ping may already be resolved; otherwise it waits up to 8 for the connection's ping
			// event.
			tests.Add("get user ping", () => {
				if (remoteUser.Connection.ResolvedPing) {
					Print("Ping: " + remoteUser.Connection.AveragePing);
					return Job.Resolved();
				}
				return WaitEvent(remoteUser.Connection, "OnPingUpdate", 8).Then(() => {
					Print("Ping: " + remoteUser.Connection.AveragePing);
				});
			});

			// The remote sends the string to each non-local user; this side pulls one message,
			// decodes it as UTF-8, hands the buffer back with RecycleMessage and compares it to
			// the sent text.
			tests.Add("user transmit data", () => {
				var send = "hello world";
				var waitReceive = WaitEvent(remoteUser.Connection, "OnGotData", 2).Then(() => {
					byte[] bytes;
					if (!remoteUser.Connection.GetMessage(out bytes)) {
						throw new Exception("Got no data");
					}
					string str = Encoding.UTF8.GetString(bytes);
					remoteUser.Connection.RecycleMessage(bytes);
					if (str != send) {
						throw new Exception("Got wrong data: " + str);
					}
				});
				var transmit = SendCommand(ctrl, "transmit", send);
				return Both(waitReceive, transmit);
			});

			tests.Add("get user update", () => {
				var f0 = WaitEvent<OnlineLobby.User>(lobby, "OnUserUpdate", 1).Then(u => {
					if (u != remoteUser) {
						throw new Exception("Got update for wrong user");
					}
					if (u.GetPlayerSetup(0).character.character != 2) {
						throw new Exception("Got wrong data");
					}
				});
				// The remote sets its own character to 2, which should arrive here as an update
				// for remoteUser.
				var send = SendCommand(ctrl, "setchar", 2);
				return Both(f0, send);
			});

			// The event and the command reply can finish in either order, so each side compares
			// unique ids only if the other has already stored its value in uuid or match.
			tests.Add("get match event", () => {
				string uuid = null;
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserGotMatch", 1).Then(res => {
					if (res.a != remoteUser) {
						throw new Exception("Wrong user got match");
					}
					if (!MatchHasUser(res.b, res.a)) {
						throw new Exception("User not in match userlist");
					}
					if (res.a.Match != res.b) {
						throw new Exception("User Match prop not updated");
					}
					if (string.IsNullOrWhiteSpace(res.b.UniqueId)) {
						throw new Exception("Match unique id empty");
					}
					if (uuid != null && uuid != res.b.UniqueId) {
						throw new Exception("Match unique id mismatch: " + res.b.UniqueId + " -> " + uuid);
					}
					match = res.b;
				});
				// The remote answers "ok:" followed by the match's unique id, which
				// SendCommandGetRes splits off.
				var f1 = SendCommandGetRes(ctrl, "startmatch").Then(res => {
					uuid = res;
					if (match != null && uuid != match.UniqueId) {
						throw new Exception("Match unique id mismatch: " + match.UniqueId + " -> " + uuid);
					}
				});
				return Both(f0, f1);
			});

			// With the remote already in a match, a default request here is expected to place the
			// local user into that same match.
			tests.Add("join match", (resolve, reject) => {
				lobby.RequestMatch(OnlineLobby.DefaultMatchRequest).Job.Then(m => {
					if (m != match) {
						reject(new Exception("Got wrong match"));
					} else {
						resolve();
					}
				}, reject);
			});

			// After the remote leaves, the match should hold only the local user, and the remote
			// should be gone from every place that lists it.
			tests.Add("leave match event", () => {
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserLeftMatch", 1).Then(res => {
					OnlineLobby.User u = res.a;
					OnlineLobby.Match m = res.b;
					if (u != remoteUser) {
						throw new Exception("Wrong user left match");
					}
					if (m != match) {
						throw new Exception("Wrong match was left");
					}
					if (m.NumUsers != 1) {
						throw new Exception("Too many users in match");
					}
					if (m.HasUser(u)) {
						throw new Exception("Match has user");
					}
					if (MatchHasUser(m, u)) {
						throw new Exception("User still in match list");
					}
					if (u.Match != null) {
						throw new Exception("User Match prop not updated");
					}
				});
				var f1 = SendCommand(ctrl, "leavematch");
				return Both(f0, f1);
			});

			// The local user is still in the match, so the remote's default request is expected to
			// rejoin that same match.
			tests.Add("rejoin match event", () => {
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserGotMatch", 2).Then(res => {
					if (res.a != remoteUser || res.b != match) {
						throw new Exception("Wrong user/match");
					}
				});
				var f1 = SendCommand(ctrl, "startmatch");
				return Both(f0, f1);
			});

			// Local cancels and forgets the match first; f0 then waits for the remote's leave
			// event caused by its leavematch.
			tests.Add("all leave", () => {
				match.Cancel();
				match = null;
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserLeftMatch", 1);
				var f1 = SendCommand(ctrl, "leavematch");
				return Both(f0, f1);
			});

			// The request result is routed through a tag so the match can be stored, and the tag
			// races a 2-unit failure timer.
			tests.Add("create new match", () => {
				var job = lobby.RequestMatch(OnlineLobby.MatchRequestBuilder.StartNew(lobby.Rules));
				var tag = new JobTag();
				job.Job.Then(m => {
					match = m;
					tag.Resolve();
				}, tag.Reject);

				return Race(TimeoutFail(2), tag.Job);
			});

			tests.Add("join specific match", () => {
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserGotMatch", 1).Then(res => {
					var u = res.a;
					if (u != remoteUser) {
						throw new Exception("Wrong user; " + (u == lobby.LocalUser));
					}
					var m = res.b;
					if (m != match) {
						throw new Exception("Wrong match; " + m.MatchId + " -> " + match.MatchId);
					}
				});
				// The remote receives the match id as a string and parses it back with
				// Int32.Parse.
				var f1 = SendCommand(ctrl, "joinmatch", match.MatchId.ToString());
				return Both(f0, f1);
			});

			// The remote locks first, and this side waits for the update that shows the remote as
			// having locked its match.
			tests.Add("get user locked event", () => {
				var f0 = WaitEvent<OnlineLobby.User>(lobby, "OnUserUpdate", 1, u => u.HasLockedMatch);
				var f1 = SendCommand(ctrl, "lockmatch");
				return Both(f0, f1);
			});

			tests.Add("lock match", () => {
				return Race(TimeoutFail(1), match.Lock().Then(om => {
				}));
			});

			// The remote's recreatematch handler locks first when needed, then recreates; this
			// side waits for the remote to appear in a match.
			tests.Add("recreate match", () => {
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserGotMatch", 3);
				var f1 = SendCommand(ctrl, "recreatematch");
				return Both(f0, f1);
			});

			// Recreating locally replaces match with the new one, which must already contain the
			// remote user.
			tests.Add("recreate match local", () => {
				return Race(TimeoutFail(3), match.Recreate().Then(m => {
					match = m;
					if (!m.HasUser(remoteUser)) {
						throw new Exception("Remote user was not in recreated match");
					}
				}));
			});

			// Both sides lock at the same time; the remote part needs the update event and command
			// reply, and the local part needs Lock to finish before its timer.
			tests.Add("lock recreated match", () => {
				var f0 = WaitEvent<OnlineLobby.User>(lobby, "OnUserUpdate", 1, u => u.HasLockedMatch);
				var f1 = SendCommand(ctrl, "lockmatch");
				var remote = Both(f0, f1);

				var f2 = Race(TimeoutFail(1), match.Lock().Then(om => {
				}));

				return Both(remote, f2);
			});

			// The remote leaves the locked match; only identity and the cleared Match property are
			// checked here.
			tests.Add("leave locked match", () => {
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserLeftMatch", 1).Then(res => {
					OnlineLobby.User u = res.a;
					OnlineLobby.Match m = res.b;
					if (u != remoteUser) {
						throw new Exception("Wrong user left match");
					}
					if (m != match) {
						throw new Exception("Wrong match was left");
					}
					if (u.Match != null) {
						throw new Exception("User still has match");
					}
				});
				var f1 = SendCommand(ctrl, "leavematch");
				return Both(f0, f1);
			});

			// TimeoutJob(0) defers Cancel to a coroutine step, so the close event fires only after
			// this listener is in place, and afterwards no active match may remain at all.
			tests.Add("match closed event", () => {
				var f0 = WaitEvent<OnlineLobby.Match>(lobby, "OnMatchClosed", 2).Then(res => {
					if (res == null) {
						throw new Exception("Null match closed");
					}
					if (res != match) {
						throw new Exception("Some other match was closed");
					}

					var activeMatches = new List<OnlineLobby.Match>();
					lobby.GetActiveMatches(activeMatches);
					if (activeMatches.Contains(match)) {
						throw new Exception("Match still in list");
					}
					if (activeMatches.Count != 0) {
						throw new Exception("Match list not empty");
					}
				});
				var f1 = TimeoutJob(0).Then(() => {
					match.Cancel();
				});
				return Both(f0, f1);
			});

			// The remote starts a match with one player slot and spectators allowed, which the
			// next tests try to join and spectate.
			tests.Add("full match start", () => {
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserGotMatch", 1).Then(res => {
					if (res.a != remoteUser) {
						throw new Exception("Wrong user got match");
					}
					if (!MatchHasUser(res.b, res.a)) {
						throw new Exception("User not in match userlist");
					}
					if (res.a.Match != res.b) {
						throw new Exception("User Match prop not updated");
					}
					match = res.b;
				});
				var f1 = SendCommand(ctrl, "startsinglematch");
				return Both(f0, f1);
			});

			// Any successful join fails the test; only a MatchException with MatchFull, with the
			// local user not left in the match, passes.
			tests.Add("full match join", (resolve, reject) => {
				lobby.RequestMatch(new OnlineLobby.MatchRequestBuilder().SpecificMatch(match.MatchId)).Job.Then(m => {
					if (m == match) {
						reject(new Exception("Expected join failure; joined match"));
					} else {
						reject(new Exception("Expected join failure; got new match"));
					}
				}, err => {
					var e = err as OnlineLobby.MatchException;
					if (e != null) {
						if (e.Error != OnlineLobby.JoinErrorMode.MatchFull) {
							reject(new Exception("Expected MatchFull error, got " + e.Error));
							return;
						}
						// expected joinerror
						bool inMatch = MatchHasUser(match, lobby.LocalUser);
						if (inMatch) {
							reject(new Exception("Failed to join match with correct error, but in match anyway"));
						} else {
							resolve();
						}
					} else {
						reject(new Exception("Expected MatchException, got " + err.Message));
					}
				});
			});

			// Spectating must return the same match with the local user as its only spectator.
			tests.Add("spectate full match", () => {
				return lobby.RequestMatch(OnlineLobby.DefaultSpectateRequest(match.MatchId)).Job.Then(m => {
					if (m != match) {
						throw new Exception("Spectate match mismatch");
					}

					var users = new List<OnlineLobby.User>();
					m.GetSpectators(users);
					if (users.Count != 1) {
						throw new Exception("Expected 1 spectator, got " + users.Count);
					}
					if (!users.Contains(lobby.LocalUser)) {
						throw new Exception("Localuser not in spectator list");
					}
				});
			});

			tests.Add("spectator leave match", () => {
				return match.CancelWait();
			});

			// The remote still holds match from startsinglematch, so its handler's
			// AssertMatch(resp, false) rejects, and that rejection is what makes this test pass.
			tests.Add("don't spectate own match", (resolve, reject) => {
				SendCommand(ctrl, "spectate", match.MatchId).Then(() => {
					reject(new Exception("Expected failure"));
				}, err => {
					Print(err.Message);
					resolve();
				});
			});

			tests.Add("spectate again", () => {
				return lobby.RequestMatch(OnlineLobby.DefaultSpectateRequest(match.MatchId)).Job.Then(m => {
				});
			});

			// The remote's lockmatch replies at once without waiting, while the local lock must
			// finish within 4.
			tests.Add("lock spectate match", () => {
				var remote = SendCommand(ctrl, "lockmatch");
				// this will fail on timeout
				var local = Race(TimeoutFail(4), match.Lock().Then(om => {
				}));

				return Both(local, remote);
			});

			// Waits for the remote's leave, the match closing, and the command reply, and only
			// then clears match.
			tests.Add("full match/spectate cleanup", () => {
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserLeftMatch", 1).Then(res => {

				});
				var f1 = WaitEvent<OnlineLobby.Match>(lobby, "OnMatchClosed", 2).Then(m => {
					if (m != match) {
						throw new Exception("Wrong match closed");
					}
					match = null;
				});
				var f2 = SendCommand(ctrl, "leavematch");

				return All(f0, f1, f2);
				
			});

			// The remote is blocked before it starts a match, so the next default request here
			// should not put the local user in it.
			tests.Add("blocklist start match", () => {
				blockList.BlockUser(remoteUser);
				var f0 = WaitEvent<OnlineLobby.User, OnlineLobby.Match>(lobby, "OnUserGotMatch", 1).Then(res => {
					if (res.a != remoteUser) {
						throw new Exception("Wrong user got match");
					}
					if (!MatchHasUser(res.b, res.a)) {
						throw new Exception("User not in match userlist");
					}
					if (res.a.Match != res.b) {
						throw new Exception("User Match prop not updated");
					}
					match = res.b;
				});
				var f1 = SendCommand(ctrl, "startmatch");
				return Both(f0, f1);
			});

			// A match other than the remote's is expected; it is left again with CancelWait before
			// the test ends.
			tests.Add("blocklist user get other match", (resolve, reject) => {
				lobby.RequestMatch(OnlineLobby.DefaultMatchRequest).Job.Then(m => {
					if (m == match) {
						reject(new Exception("Got wrong match, expected new match"));
					}
					m.CancelWait().Then(resolve, reject);
				}, reject);
			});

			// Once unblocked, a default request should land in the remote's match.
			tests.Add("blocklist clear and join", (resolve, reject) => {
				blockList.UnblockUser(remoteUser);
				lobby.RequestMatch(OnlineLobby.DefaultMatchRequest).Job.Then(m => {
					if (m != match) {
						reject(new Exception("Got wrong match"));
					}
					m.CancelWait().Then(() => {
						// Don't cancel match, shall be cancelled by user disconnect
						match = null;
						resolve();
					}, reject);
				}, reject);
			});
			
			// The remote leaves the lobby, which must raise OnUserLeft for remoteUser and drop it
			// from the user list.
			tests.Add("disconnect user", () => {
				var f0 = WaitEvent<OnlineLobby.User>(lobby, "OnUserLeft", 1).Then(u => {
					if (u != remoteUser) {
						throw new Exception("Got leave event for wrong user");
					}
					if (LobbyHasUser(u)) {
						throw new Exception("User not removed from lobby userlist");
					}
				});
				var f1 = SendCommand(ctrl, "leave");
				return Both(f0, f1);
			});

			tests.Add("leave lobby", () => {
				return lobby.Leave().Then(r => {
					lobby = null;
				});
			});

			// Cleanup runs whether the tests pass or fail.
			tests.Run().Then(() => {
				Cleanup();
			},
			err => {
				Cleanup();
			});
		}

		/// <summary>
		/// Registers the named commands the server can send; each reply is "ok", or "ok:" plus
		/// data, or a rejection.
		/// </summary>
		void ClientGotRemote(RemoteControlTest.RemoteControl ctrl) {
			currentRemote = ctrl;
			Print("Remote controller active");

			RegCom(ctrl, "join", resp => {
				StartLobby().Then(l => {
					string own = l.IsOwner ? "owner" : "client";
					Print("Got lobby as " + own);
					// Args[1] is the lobby id the server joined, and Args[0] is the role this side
					// is expected to have.
					if (resp.Args[1] != l.LobbyId.Id) {
						resp.Reject(new Exception("Got unexpected lobby id: " + l.LobbyId.Id + " expected " + resp.Args[1]));
					}
					if (resp.Args[0] != own) {
						resp.Reject(new Exception("Unexpected lobby ownership, expected " + resp.Args[0]));
					} else {
						resp.Resolve("ok");
					}
					
				}, err => {
					resp.Reject(err);
				});
			});

			// lobby and match are cleared at once, before Leave finishes, so later commands
			// already see no lobby.
			RegCom(ctrl, "leave", resp => {
				AssertLobby(resp);
				lobby.Leave().Then(res => {
					resp.Resolve("ok");					
				}, resp.Reject);
				lobby = null;
				match = null;
			});

			RegCom(ctrl, "setchar", resp => {
				AssertLobby(resp);
				var setup = lobby.LocalUser.GetPlayerSetup(0);
				// The character number arrives as text and is parsed, then narrowed to a byte.
				setup.character.character = (byte)Int32.Parse(resp.Args[0]);
				lobby.LocalUser.SetPlayerSetup(0, setup);
				resp.Resolve("ok");
			});

			RegCom(ctrl, "startmatch", resp => {
				AssertLobby(resp);
				AssertMatch(resp, false);
				lobby.RequestMatch(OnlineLobby.DefaultMatchRequest).Job.Then(m => {
					Print("Got match "+m.MatchId);
					match = m;
					// The unique id is added after a colon for SendCommandGetRes to split off.
					resp.Resolve("ok:"+m.UniqueId);
				}, err => {
					resp.Reject(err);
				});
			});

			RegCom(ctrl, "startsinglematch", resp => {
				AssertLobby(resp);
				AssertMatch(resp, false);
				// One player slot with spectators allowed, so any later join by another user gets
				// MatchFull.
				var rules = OnlineLobby.DefaultMatchRequest.Rules;
				rules.players = 1;
				rules.spectators = true;
				lobby.RequestMatch(OnlineLobby.MatchRequestBuilder.StartNew(rules)).Job.Then(m => {
					Print("Got single user match "+ m.MatchId);
					match = m;
					resp.Resolve("ok");
				}, err => {
					resp.Reject(err);
				});
			});

			RegCom(ctrl, "joinmatch", resp => {
				AssertLobby(resp);
				AssertMatch(resp, false);
				var m = new OnlineLobby.MatchRequestBuilder().SpecificMatch(Int32.Parse(resp.Args[0]));
				var request = new OnlineLobby.MatchRequestParams(m);
				lobby.RequestMatch(request).Job.Then(match => {
					Print("Got match " + match.MatchId);
					this.match = match;
					resp.Resolve("ok");
				}, err => {
					resp.Reject(err);
				});
			});

			// match is cleared before CancelWait finishes so a command that arrives in the
			// meantime sees no match.
			RegCom(ctrl, "leavematch", resp => {
				AssertMatch(resp);
				var m = match;
				match = null;
				m.CancelWait().Then(() => {
					resp.Resolve("ok");
				}, resp.Reject);
			});

			// Replies "ok" straight away without waiting for the lock; the lock result is only
			// printed.
			RegCom(ctrl, "lockmatch", resp => {
				AssertMatch(resp);
				match.Lock().Then(om => {
					Print("Remote locked match " + match.MatchId);
				});
				resp.Resolve("ok");
			});

			// Locks first only when RealMatch is null, then recreates and swaps match for the new
			// one.
			RegCom(ctrl, "recreatematch", resp => {
				AssertMatch(resp);

				Job unlocked = Job.Resolved();
				if (match.RealMatch == null) {
					unlocked = match.Lock().Then(om => {
						Print("Locked match " + match.MatchId);
					});
				}

				unlocked.Then(() => {
					return match.Recreate();
				}).Then(m => {
					Print("Got recreated match " + match.MatchId + " => " + m.MatchId);
					match = m;
					resp.Resolve("ok");
				}, resp.Reject);
			});

			RegCom(ctrl, "spectate", resp => {
				AssertLobby(resp);
				AssertMatch(resp, false);
				var m = OnlineLobby.DefaultSpectateRequest(Int32.Parse(resp.Args[0]));
				lobby.RequestMatch(m).Job.Then(match => {
					Print("Got match for spectate " + match.MatchId);
					this.match = match;
					resp.Resolve("ok");
				}, err => {
					resp.Reject(err);
				});
			});

			// Sends the UTF-8 bytes to every non-local user in the lobby.
			RegCom(ctrl, "transmit", resp => {
				AssertLobby(resp);
				var b = Encoding.UTF8.GetBytes(resp.Args[0]);
				var users = new List<OnlineLobby.User>();
				lobby.GetCurrentUsers(users);
				foreach (var u in users) {
					if (!u.IsLocal) {
						u.Connection.Send(b, true);
					}
				}
				resp.Resolve("ok");
			});
		}

		/// <summary>
		/// Accepts any reply that starts with "ok", such as "ok" or "ok:abc"; anything else rejects
		/// the job.
		/// </summary>
		Job SendCommand(RemoteControlTest.RemoteControl ctrl, string cmd, params object[] args) {
			return ctrl.SendCommand(cmd, args).Then(msg => {
				Print("cmd " + cmd + " = " + msg);
				if (msg.IndexOf("ok") != 0) {
					throw new Exception("Unexpected response: " + msg);
				}
			});
		}

		/// <summary>
		/// Splits the reply at the first colon: "ok:1234" gives "1234", a bare "ok" gives an empty
		/// string, and "fail" or "err:x" throws.
		/// </summary>
		Job<string> SendCommandGetRes(RemoteControlTest.RemoteControl ctrl, string cmd, params object[] args) {
			return ctrl.SendCommand(cmd, args).Then(res => {
				int i = res.IndexOf(":");
				if (i == -1) {
					// no response
					if (res == "ok") {
						return string.Empty;
					}
					throw new Exception("Unexpected response: " + res);
				}


				string verb = res.Substring(0, i);
				string response = res.Substring(i + 1);
				if (verb != "ok") {
					throw new Exception("Unexpected response: " + res);
				}

				return response;
			});
		}

		/// <summary>
		/// Takes a fresh copy of the lobby's user list and checks whether it contains the user.
		/// </summary>
		bool LobbyHasUser(OnlineLobby.User user) {
			var users = new List<OnlineLobby.User>();
			lobby.GetCurrentUsers(users);
			return users.Contains(user);
		}

		bool MatchHasUser(OnlineLobby.Match m, OnlineLobby.User user) {
			var users = new List<OnlineLobby.User>();
			m.GetUsers(users);
			return users.Contains(user);
		}

		/// <summary>
		/// Rejects the responder, then throws to stop the handler; RegCom's catch then rejects a
		/// second time with the empty exception. With testNull false, the check is reversed and
		/// requires that no lobby is joined.
		/// </summary>
		void AssertLobby(RemoteControlTest.IResponder resp, bool testNull = true) {
			if (testNull) {
				if (lobby == null) {
					resp.Reject(new Exception("No joined lobby"));
					throw new Exception();
				}
			} else {
				if (lobby != null) {
					resp.Reject(new Exception("Already joined lobby"));
					throw new Exception();
				}
			}
		}

		/// <summary>
		/// Same pattern as AssertLobby, applied to the match field.
		/// </summary>
		void AssertMatch(RemoteControlTest.IResponder resp, bool testNull = true) {
			if (testNull) {
				if (match == null) {
					resp.Reject(new Exception("No joined match"));
					throw new Exception();
				}
			} else {
				if (match != null) {
					resp.Reject(new Exception("Already joined match"));
					throw new Exception();
				}
			}
		}

		/// <summary>
		/// Every command handler runs on the Unity thread, and any exception it throws, including
		/// those from the assert helpers, becomes a rejection.
		/// </summary>
		void RegCom(RemoteControlTest.RemoteControl ctrl, string cmd, System.Action<RemoteControlTest.IResponder> f) {
			ctrl.RegisterCommand(cmd, resp => {
				SlapNet.RunOnUnityThread(() => {
					try {
						Print(cmd);
						f(resp);
					} catch (Exception e) {
						resp.Reject(e);
					}
				});
			});
		}

		private static bool Equals(OnlineLobby.CharacterSetup a, OnlineLobby.CharacterSetup b) {
			return a.character == b.character &&
				a.skin == b.skin &&
				a.color == b.color;
		}

		private static bool Equals(OnlineLobby.StageSetup a, OnlineLobby.StageSetup b) {
			return a.stage == b.stage;
		}

		/// <summary>
		/// Looks up the event by name through reflection and adds a one-shot handler: an event that
		/// fails check leaves it in place, and the first that passes removes it and calls func. The
		/// delegate type must match the event's type exactly, or AddEventHandler throws.
		/// </summary>
		private static EventTag RegisterEvent(object target, string name, Action func, Func<bool> check=null) {
			var ev = target.GetType().GetEvent(name);
			Action evFunc = null;
			// evFunc is declared first so the lambda can refer to itself when removing itself.
			evFunc = () => {
				if (check != null && !check()) {
					return;
				}
				ev.RemoveEventHandler(target, evFunc);
				func();
			};
			
			// The returned tag removes the handler early, as timeouts do.
			var tag = new EventTag(() => {
				ev.RemoveEventHandler(target, evFunc);
			});
			ev.AddEventHandler(target, evFunc);
			return tag;
		}
		/// <summary>
		/// One-argument form of the same one-shot registration.
		/// </summary>
		private static EventTag RegisterEvent<T>(object target, string name, Action<T> func, Func<T, bool> check=null) {
			var ev = target.GetType().GetEvent(name);
			Action<T> evFunc = null;
			evFunc = (arg0) => {
				if (check != null && !check(arg0)) {
					return;
				}
				ev.RemoveEventHandler(target, evFunc);
				func(arg0);
			};
			var tag = new EventTag(() => {
				ev.RemoveEventHandler(target, evFunc);
			});
			ev.AddEventHandler(target, evFunc);
			return tag;
		}

		/// <summary>
		/// Two-argument form, used for events that report a user together with a match.
		/// </summary>
		private static EventTag RegisterEvent<T0, T1>(object target, string name, Action<T0, T1> func, Func<T0, T1, bool> check = null) {
			var ev = target.GetType().GetEvent(name);
			Action<T0, T1> evFunc = null;
			evFunc = (arg0, arg1) => {
				if (check != null && !check(arg0, arg1)) {
					return;
				}
				ev.RemoveEventHandler(target, evFunc);
				func(arg0, arg1);
			};
			var tag = new EventTag(() => {
				ev.RemoveEventHandler(target, evFunc);
			});
			ev.AddEventHandler(target, evFunc);
			return tag;
		}

		/// <summary>
		/// Resolves on the first matching event or rejects with TimeoutException, and whichever
		/// happens first stops the other. The timeout callback runs only after the coroutine has
		/// yielded, by which time etag is assigned.
		/// </summary>
		private Job WaitEvent(object target, string name, float timeout, Func<bool> check=null) {
			var tag = new JobTag();
			EventTag etag=null;
			TimeoutTag ttag = Timeout(timeout, () => {
				etag.Stop();
				tag.Reject(new TimeoutException("Job timed out"));
			});
			etag = RegisterEvent(target, name, () => {
				ttag.Stop();
				tag.Resolve();
			}, check);

			return tag.Job;
		}

		/// <summary>
		/// Same as the parameterless WaitEvent, but resolves with the event's argument.
		/// </summary>
		private Job<T> WaitEvent<T>(object target, string name, float timeout, Func<T, bool> check=null) {
			var tag = new JobTag<T>();
			EventTag etag=null;
			TimeoutTag ttag = Timeout(timeout, () => {
				etag.Stop();
				tag.Reject(new TimeoutException("Job timed out"));
			});
			etag = RegisterEvent<T>(target, name, t => {
				ttag.Stop();
				tag.Resolve(t);
			}, check);

			return tag.Job;
		}

		/// <summary>
		/// Same again, packing both event arguments into Res.
		/// </summary>
		private Job<Res<T0, T1>> WaitEvent<T0, T1>(object target, string name, float timeout, Func<T0, T1, bool> check = null) {
			var tag = new JobTag<Res<T0, T1>>();
			EventTag etag = null;
			TimeoutTag ttag = Timeout(timeout, () => {
				etag.Stop();
				tag.Reject(new TimeoutException("Job timed out"));
			});
			etag = RegisterEvent<T0, T1>(target, name, (t0, t1) => {
				ttag.Stop();
				tag.Resolve(new Res<T0, T1>(t0, t1));
			}, check);

			return tag.Job;
		}

		/// <summary>
		/// Pair of values from a two-argument event, used as one job result.
		/// </summary>
		struct Res<T0, T1> {
			public T0 a;
			public T1 b;
			public Res(T0 t0, T1 t1) {
				a = t0;
				b = t1;
			}
		}

		/// <summary>
		/// Callback version of WaitEvent with no check, so the first event with this name is the
		/// one that counts.
		/// </summary>
		private void ExpectEvent<T>(object target, string name, float timeout, Action<T> resolve, Action<Exception> reject) {
			EventTag etag = null;
			TimeoutTag ttag = Timeout(timeout, () => {
				etag.Stop();
				reject(new TimeoutException("Event timed out"));
			});
			Action<T> func = (t) => {
				ttag.Stop();
				resolve(t);
			};
			etag = RegisterEvent(target, name, func);
		}

		private void ExpectEvent<T0, T1>(object target, string name, float timeout, Action<T0, T1> resolve, Action<Exception> reject) {
			EventTag etag = null;
			TimeoutTag ttag = Timeout(timeout, () => {
				etag.Stop();
				reject(new TimeoutException("Event timed out"));
			});
			Action<T0, T1> func = (t0, t1) => {
				ttag.Stop();
				resolve(t0, t1);
			};
			etag = RegisterEvent(target, name, func);
		}

		private static Job All(params Job[] jobs) {
			return Job.All(jobs);
		}

		private static Job Race(params Job[] jobs) {
			return Job.Race(jobs);
		}

		private static void DoNowt<T>(T thingy) { }

		/// <summary>
		/// These overloads drop typed results so that typed and untyped jobs can be combined in
		/// All.
		/// </summary>
		private static Job Both<A, B>(Job<A> a, Job<B> b) {
			return All(a.Then(DoNowt<A>), b.Then(DoNowt<B>));
		}
		private static Job Both(Job a, Job b) {
			return All(a, b);
		}
		private static Job Both<A>(Job<A> a, Job b) {
			return All(a.Then(DoNowt<A>), b);
		}
		private static Job Both<B>(Job a, Job<B> b) {
			return All(a, b.Then(DoNowt<B>));
		}

		/// <summary>
		/// Work is moved to the Unity thread because Print is also called from network
		/// continuations; each clone is placed under the template's parent.
		/// </summary>
		private void AddText(string value, Color color) {
			SlapNet.RunOnUnityThread(() => {
				if (msgText != null) {
					var txt = Instantiate(msgText, msgText.transform.parent);
					txt.text = value;
					txt.color = color;
					txt.gameObject.SetActive(true);
					activeTexts.Enqueue(txt);
					while (activeTexts.Count > maxTexts) {
						Destroy(activeTexts.Dequeue().gameObject);
					}
				}
			});
		}

		private void Print(string msg) {
			Debug.Log(msg);
			AddText(msg, Color.white);
		}

		private void PrintError(string msg) {
			Debug.LogError(msg);
			AddText(msg, Color.red);
		}

		/// <summary>
		/// Shows the message on screen in red, then logs the full exception.
		/// </summary>
		private void PrintError(string msg, Exception err) {
			PrintError(msg + ": " + err.Message);
			Debug.LogException(err);
		}

		/// <summary>
		/// Only ever rejects, so it serves as the losing side of a Race when the real job is too
		/// slow.
		/// </summary>
		Job TimeoutFail(float time) {
			var tag = new JobTag();
			Timeout(time, () => tag.Reject(new Exception("Job timed out")));
			return tag.Job;
		}

		/// <summary>
		/// Resolves after the delay; with 0 it still waits for one coroutine step.
		/// </summary>
		Job TimeoutJob(float time) {
			var tag = new JobTag();
			Timeout(time, () => tag.Resolve());
			return tag.Job;
		}

		/// <summary>
		/// Holds the action that removes an event handler.
		/// </summary>
		class EventTag {
			Action disable;
			public EventTag(Action d) {
				disable = d;
			}
			public void Stop() {
				disable();
			}
		}

		/// <summary>
		/// stopped covers the case where Stop runs before the coroutine has started, because
		/// Timeout checks it before starting one.
		/// </summary>
		class TimeoutTag {
			public MonoBehaviour owner;
			public Coroutine routine;
			public bool stopped { get; private set; }

			public TimeoutTag(MonoBehaviour owner) {
				this.owner = owner;
			}

			public void Stop() {
				stopped = true;
				if (routine != null) {
					SlapNet.RunOnUnityThread(() => {
						owner.StopCoroutine(routine);
					});
				}
			}
		}
		/// <summary>
		/// The coroutine is started on the Unity thread, and routine stays null until then.
		/// </summary>
		TimeoutTag Timeout(float time, Action then) {
			var f = new TimeoutTag(this);
			SlapNet.RunOnUnityThread(() => {
				if (!f.stopped) {
					f.routine = StartCoroutine(TimeoutRoutine(time, then));
				}
			});
			return f;
		}
		IEnumerator TimeoutRoutine(float time, Action then) {
			yield return new WaitForSeconds(time);
			then();
		}

		struct Test {
			public string name;
			public Func<Job> job;
			public Test(string name, Func<Job> job) {
				this.name = name;
				this.job = job;
			}
		}
		/// <summary>
		/// Holds the test list and runs it in order, one test at a time.
		/// </summary>
		class Tests {
			TestOnlineLobbyFlow flow;

			List<Test> allTests = new List<Test>();

			public Tests(TestOnlineLobbyFlow flow) {
				this.flow = flow;
			}
			
			public void Add(string name, Func<Job> test) {
				allTests.Add(new Test(name, test));
			}

			/// <summary>
			/// A plain action counts as passed once it returns.
			/// </summary>
			public void Add(string name, Action test) {
				allTests.Add(new Test(name, SimpleJob(test)));
			}

			/// <summary>
			/// The worker gets resolve and reject callbacks, for tests that finish asynchronously.
			/// </summary>
			public void Add(string name, Action<Action, Action<Exception>> worker) {
				allTests.Add(new Test(name, WorkerJob(worker)));
			}

			static Func<Job> SimpleJob(Action test) {
				return () => new Job((resolve, reject) => {
					test();
					resolve();
				});
			}
			static Func<Job> WorkerJob(Action<Action, Action<Exception>> worker) {
				return () => new Job(worker);
			}

			/// <summary>
			/// Stops the signal so no further test starts, then rejects the run.
			/// </summary>
			void TestsFailed(Test test, Exception e, JobTag tag, OnlinePump.ISignal signal) {
				signal.Stop();
				flow.PrintError(test.name + ": FAILED", e);
				tag.Reject(e);
			}

			void TestsPassed(JobTag tag, OnlinePump.ISignal signal) {
				signal.Stop();
				flow.Print("All tests passed");
				tag.Resolve();
			}

			/// <summary>
			/// Each Set runs one step: it starts the next test, and that test's success calls Set
			/// again, so only one test runs at a time. With reruns at 5, the emptied queue is
			/// refilled while the decremented count is 4, 3, 2 and 1, so the list runs five times
			/// before passing.
			/// </summary>
			public Job Run() {
				Queue<Test> jobQueue = new Queue<Test>(allTests);
				int reruns = 5;

				JobTag tag = new JobTag();
				OnlinePump.ISignal signal = null;
				signal = OnlinePump.GetSignal(() => {
					if (jobQueue.Count > 0) {
						var next = jobQueue.Dequeue();
						flow.Print("Test " + next.name + " ... ");
						try {
							next.job().Then(() => {
								signal.Set();
							}, err => {
								TestsFailed(next, err, tag, signal);
							});
						} catch (Exception e) {
							TestsFailed(next, e, tag, signal);
						}
					} else {
						if (--reruns > 0) {
							flow.Print("Running trial again; " + reruns + " tries left");
							jobQueue = new Queue<Test>(allTests);
							signal.Set();
						} else {
							TestsPassed(tag, signal);
						}
					}
				});
				signal.Set();
				return tag.Job;
			}
		}
	}
}
