/*
 * Runs the online pre-match screen and what follows the match. LockMatch stores a Data record in
 * shared state under DataKey and switches here. MenuOpen takes that record, ensures connections,
 * locks the match, waits for preloads to finish and a minimum display time, then starts the game
 * with this object as its game-events listener. GameEnded adjusts the local competitive score for
 * a result or an abort, shows results and routes to a rematch, the lobby, the online menu or the
 * main menu. Team numbers come from fixed per-player-count tables indexed by the match's random
 * value.
 */
using Quatevik;
using Quatevik.Async;
using SlapNetwork.Impl;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

using YieldWaitTimeMinFrames = System.Collections.IEnumerator;

namespace Melvorio
{
	public class OnlineWaitMatchScreen : MenuUpdatable, IGameEvents
	{
		/// <summary>
		/// LockMatch stores Data under this key and MenuOpen reads it, then clears it, so each
		/// hand-off is consumed once.
		/// </summary>
		public const string DataKey = "onlinematch";

		[SerializeField] private MenuActionFunc _onCancel;
		[SerializeField] private GameMetaData _gameMeta;

		[SerializeField] private OnlineMatchInfo _matchInfo;

		[SerializeField] private VSScreen vsScreen2;
		[SerializeField] private VSScreen vsScreen3;
		[SerializeField] private VSScreen vsScreen4;
		[SerializeField] private Animator versusScreenAnimator;

		[SerializeField] private OnlineConnectionChecker connectionChecker;

		[SerializeField] private TextMeshProUGUI waitingForOtherPlayersText;

		private VSScreen currentVSScreen;
		/// <summary>
		/// Stays true until the lock step begins or the start chain fails, and Cancel does nothing
		/// while it is true, so cancel clicks during connection setup are ignored.
		/// </summary>
		private bool initializing = true;

		/// <summary>
		/// Hand-off record from LockMatch to MenuOpen; canceled is set by Cancel and checked before
		/// the game is started.
		/// </summary>
		public class Data
		{
			public OnlineLobby lobby;
			public OnlineLobby.Match match;
			public GameController[] ctrls;
			public bool canceled;

			public Data(OnlineLobby lobby, OnlineLobby.Match match, GameController[] ctrls)
			{
				this.lobby = lobby;
				this.match = match;
				this.ctrls = ctrls;
			}
		}

		private Data currData;
		private MenuSystem currSys;

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
		{
			currSys = sys;
			currData = sharedState.GetData(DataKey) as Data;
			// Opening this screen without a stored record logs an error and skips all setup,
			// including the versus layout.
			if (currData == null)
			{
				Debug.LogError("MenuData is null!");
				return;
			}
			sharedState.ClearData(DataKey);
			_onCancel.SetFunc(ClickedCancel);

			if (currData != null)
			{
				if (_matchInfo != null)
				{
					_matchInfo.Apply(currData.lobby, currData.match);
					_matchInfo.currMatch.LocalUser.LocalStatus = OnlineLobby.LocalStatus.Ready;
				}

				var data = currData;
				bool inviteCanceled = false;
				// Non-team modes get the shared Dummy, whose Clear does nothing because its match
				// is null.
				var teamTag = data.match.Rules.mode.teams ? new TeamUpdateTag(data.match) : TeamUpdateTag.Dummy;
				// An invite while waiting cancels the match and joins the invite; inviteCanceled
				// then stops the error handler from reporting the resulting failure or calling
				// Cancel.
				var invitesTag = InvitesDelegateListener.Activate(gameObject, null, (MainInvitesListener.Invite invite) => {
					Debug.Log("OnlineWaitMatchScreen got invite; clear match and lobby data");
					inviteCanceled = true;
					data.match.Cancel();
					OnlineLobbyContent.ClearData(sharedState);
					invite.Join();
				});
				// Since we're subscribing to an event on our lifetime but handling game events
				//   AFTER we're gone from the scene, we also need to unsubscribe from the event
				//   after the match starts.

				Debug.Log("Locking match " + currData.match.MatchId);
				// Order matters: connections first, then Lock, which clears initializing so Cancel
				// becomes effective, then the loading phase.
				var start = OnlineLobbyContent.EnsureConnections(currData.match).Then((m) => {
					Debug.Log("match.Lock() " + m.MatchId);
					initializing = false; var job = m.Lock(); return job;
				}).Then((om) => {
					// Listeners are dropped once the match is locked, because this object keeps
					// handling game events after it leaves the scene.
					invitesTag.Clear(); teamTag.Clear();
					Debug.Log("Match finalized");
					waitingForOtherPlayersText.text = Localization.loading;
					om.Lobby.LocalUser.LocalStatus = OnlineLobby.LocalStatus.Loading;
					// Relies on SetupVersusScreenLayout, run at the end of MenuOpen, having set
					// currentVSScreen.
					currentVSScreen.PlayVersusIconAnimation();
					MenuSystem.FindObjectOfType<MenuSystem>().DeletePreloads();
					// Holds the screen until preloads are gone and at least 0.5 seconds and 8
					// frames have passed, then passes the locked match on unchanged.
					return SlapNetwork.Impl.SlapNetMessagePump.RunCoroutineJob(() => WaitTimeMinFrames(0.5f, 8, sys)).Then(() => om);
				});
				start.Then((om) => {
					// Cancel may have set canceled during the wait, in which case the game is not
					// started.
					if (!data.canceled)
					{
						Debug.Log("Starting game");
						connectionChecker.Disable();
						om.ApplyAndStart(sharedState.retrieveGameStartScript(), _gameMeta, currData.ctrls, this);
					}
					else
					{
						Debug.LogWarning("Game canceled while waiting");
					}
				}, (err) => {
					initializing = false;
					Debug.LogError("OnlineWaitMatchScreen error " + err.Message);
					teamTag.Clear();
					invitesTag.Clear();
					// initializing was reset just above, so when DeferOrHandleError returns true,
					// Cancel actually cancels and navigates.
					if (!inviteCanceled && OnlineMenuContent.DeferOrHandleError(sys, err, data.lobby.Client))
					{
						Cancel();
					}
				});
			}
			SetupVersusScreenLayout();
		}

		/// <summary>
		/// Waits until both preload and background are null, unloads unused assets, then yields
		/// frames until both the unscaled time and the frame count are used up. At 60 fps, 0.5
		/// seconds is about 30 frames, so time dominates; at 10 fps the 8-frame minimum ends after
		/// about 0.8 seconds.
		/// </summary>
		private static YieldWaitTimeMinFrames WaitTimeMinFrames(float time, int minFrames, MenuSystem sys)
		{
			yield return new WaitUntil(() => { return sys.MenuPreload == null && sys.MenuBackground == null; });
			yield return Resources.UnloadUnusedAssets();
			while (time > 0f || minFrames > 0)
			{
				yield return null;
				time -= Time.unscaledDeltaTime;
				minFrames--;
			}
		}

		/// <summary>
		/// While subscribed, each user leaving the match recomputes the local team, because the
		/// local user's index can change.
		/// </summary>
		private class TeamUpdateTag
		{
			private OnlineLobby.Match match;

			public TeamUpdateTag(OnlineLobby.Match match)
			{
				this.match = match;
				match.OnUserLeft += UserLeft;
			}

			private TeamUpdateTag() { }

			private void UpdateTeam()
			{
				Debug.Log("Team numbers need updating");
				OnlineWaitMatchScreen.UpdateLocalRandomTeam(this.match);
			}

			private void UserLeft(OnlineLobby.User user)
			{
				UpdateTeam();
			}
			/// <summary>
			/// Unsubscribes and forgets the match; later calls do nothing.
			/// </summary>
			public void Clear()
			{
				if (match != null)
				{
					match.OnUserLeft -= UserLeft;
					match = null;
				}
			}

			public static TeamUpdateTag Dummy = new TeamUpdateTag();
		}

		/// <summary>
		/// Hides all three layouts, then picks by player count: up to 2 gives VS2, 3 gives VS3, 4
		/// or more gives VS4, and plays the animator state of the same name.
		/// </summary>
		public void SetupVersusScreenLayout()
		{
			currentVSScreen = vsScreen2;
			vsScreen2.gameObject.SetActive(false);
			vsScreen3.gameObject.SetActive(false);
			vsScreen4.gameObject.SetActive(false);

			int numPlayers = _matchInfo.currMatch.Rules.players;
			if (numPlayers >= 4)
			{
				currentVSScreen = vsScreen4;
			}
			else if (numPlayers >= 3)
			{
				currentVSScreen = vsScreen3;
			}

			currentVSScreen.Setup(_matchInfo.infoList);
			currentVSScreen.gameObject.SetActive(true);

			if (currentVSScreen == vsScreen2)
			{
				versusScreenAnimator.Play("VS2");
			}
			else if (currentVSScreen == vsScreen3)
			{
				versusScreenAnimator.Play("VS3");
			}
			else if (currentVSScreen == vsScreen4)
			{
				versusScreenAnimator.Play("VS4");
			}
		}

		/// <summary>
		/// Only effective once initializing is false; marks the data canceled so the start step
		/// skips the game, then returns to the lobby or the online menu.
		/// </summary>
		private void Cancel()
		{
			if (!initializing)
			{
				currData.match.Cancel();
				currData.canceled = true;
				if (OnlineMenuContent.ShouldReturnToOnlineLobby())
				{
					OnlineLobbyContent.Show(currSys);
				}
				else
				{
					currSys.RequestSwitchScreen("onlinemenu", null);
				}
			}
		}

		private void ClickedCancel(object s)
		{
			Cancel();
		}

		/// <summary>
		/// Shows the online wait screen with a loading icon while the match request is pending. The
		/// returned job resolves with the match; on cancel or failure the icon is hidden, the
		/// pending request is canceled and the job is rejected.
		/// </summary>
		public static Quatevik.Async.Job<OnlineLobby.Match> WaitForMatch(
				MenuSystem sys, OnlineLobby lobby, string waitStr,
				OnlineLobby.MatchRequestParams req)
		{
			sys.ToggleLoadingIcon(true);
			var tag = new Quatevik.Async.JobTag<OnlineLobby.Match>();
			var pending = lobby.RequestMatch(req);
			OnlineWaitScreen.Wait(sys, Localization.GetText(waitStr), string.Empty,
					() => pending.Job.Then((m) =>
						{ sys.ToggleLoadingIcon(false); tag.Resolve(m); }))
				.Catch((err) => { sys.ToggleLoadingIcon(false);
					pending.Cancel(); tag.Reject(err); });
			return tag.Job;
		}

		/// <summary>
		/// Each row is one team layout; entry i is the team of the user at index i.
		/// </summary>
		private static readonly List<int[]> Teams2P = new List<int[]> {
			new int[] { 0, 1 },
		};

		private static readonly List<int[]> Teams3P = new List<int[]> {
			new int[] { 0, 0, 1 },
			new int[] { 0, 1, 0 },
			new int[] { 0, 1, 1 },
		};

		private static readonly List<int[]> Teams4P = new List<int[]> {
			new int[] { 0, 0, 1, 1 },
			new int[] { 0, 1, 1, 0 },
			new int[] { 0, 1, 0, 1 },
		};

		private static List<int[]> GetTeamDefs(int numPlayers)
		{
			if (numPlayers == 2)
			{
				return Teams2P;
			}
			else if (numPlayers == 3)
			{
				return Teams3P;
			}
			else if (numPlayers == 4)
			{
				return Teams4P;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Picks a layout by rand modulo the row count, then the user's entry: 4 players, rand 7
		/// gives row 1, {0,1,1,0}, and index 2 gives team 1.
		/// </summary>
		private static int GetTeam(List<int[]> defs, int idx, int rand)
		{
			var def = defs[rand % defs.Count];
			return def[idx];
		}

		/// <summary>
		/// Writes one team into every player slot of the local user's setup; for player counts
		/// without a table, the user's index becomes the team. Users not found in the match are
		/// left unchanged.
		/// </summary>
		private static void UpdateLocalRandomTeam(OnlineLobby.Match match)
		{
			var localUser = match.LocalUser;
			int userNum = match.IndexOfUser(localUser);
			if (userNum != -1)
			{
				var defs = GetTeamDefs(match.Rules.players);
				int team = defs != null ? GetTeam(defs, userNum, match.RandomValue) : userNum;
				var setup = localUser.Setup;
				for (int i = 0; i < setup.NumPlayers; i++)
				{
					OnlineLobby.PlayerSetup p;
					if (setup.GetPlayer(i, out p))
					{
						p.team = (byte)team;
						setup.SetPlayer(i, p);
					}
				}
			}
		}

		/// <summary>
		/// Entry point into this screen: in team modes the local team is set before the data is
		/// stored and the screen switched.
		/// </summary>
		public static void LockMatch(MenuSystem sys, OnlineLobby lobby, OnlineLobby.Match match, GameController[] ctrls)
		{
			if (match.Rules.mode.teams)
			{
				UpdateLocalRandomTeam(match);
			}
			sys.sharedState.StoreData(DataKey, new Data(lobby, match, ctrls));
			sys.RequestSwitchScreen("onlinematchwait", null);
		}

		public void GameStarted(GameRunner runner)
		{
			Debug.Log("Game time started");
		}

		/// <summary>
		/// Quick match and quickplay clear lobby data and go to the online menu; every other option
		/// shows the lobby again.
		/// </summary>
		private void ResultsDone(IGameResult results)
		{
			currData.match.Cancel();
			results.Clear();
			if (currSys.sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.QuickMatch ||
				currSys.sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.Quickplay)
			{
				OnlineLobbyContent.ClearData(currSys.sharedState);
				currSys.RequestSwitchScreen("onlinemenu", null);
				return;
			}
			OnlineLobbyContent.Show(currSys);
		}

		/// <summary>
		/// Spectators stop waiting and rejoin through SpectateOrWait with no controllers; players
		/// recreate the match and either go to character select or lock it again with the same
		/// controllers. connTag is released on every path.
		/// </summary>
		private void Rematch(IGameResult results, bool selectChar, bool isSpectator, OnlineConnectionChecker.FreeTag connTag)
		{
			results.Clear();

			var sys = currSys;
			var lobby = currData.lobby.Client;
			if (isSpectator)
			{
				currData.match.CancelWait()
					.Then(() => { connTag.Release(); return OnlineLobbyContent.SpectateOrWait(sys, currData.match, currData.lobby, "online_lobbies_joining_game"); })
					.Then((m) => LockMatch(sys, currData.lobby, m, new GameController[0]))
					.Catch((err) => { connTag.Release(); if (OnlineMenuContent.DeferOrHandleError(sys, err, lobby)) OnlineLobbyContent.Show(sys); });
			}
			else
			{
				currData.match.Recreate()
					.Then((m) => { connTag.Release(); if (selectChar) OnlineLobbyContent.LockMatchFlow(sys, currData.lobby, m); else LockMatch(sys, currData.lobby, m, currData.ctrls); })
					.Catch((err) => { connTag.Release(); if (OnlineMenuContent.DeferOrHandleError(sys, err, lobby)) OnlineLobbyContent.Show(sys); });
			}
		}

		/// <summary>
		/// Integer average of remote users that report a score, 0 when none do: 1500 and 1601 give
		/// 3101 / 2 = 1550.
		/// </summary>
		private static long GetOtherScore(List<OnlineMatch.User> users)
		{
			long score = 0;
			int found = 0;
			foreach (var user in users)
			{
				long s;
				if (!user.LobbyUser.IsLocal && user.LobbyUser.GetCompetitiveScore(out s))
				{
					score += s;
					found++;
				}
			}
			return found <= 0 ? 0 : score / found;
		}

		private static float Score(bool draw, bool win)
		{
			if (draw)
			{
				return 0.5f;
			}
			else
			{
				return win ? 1 : 0;
			}
		}

		/// <summary>
		/// Fewer than 30 matches and a score under 2300 gives 40, otherwise a score under 2400
		/// gives 20, else 10: 50 matches at 2350 gives 20.
		/// </summary>
		private static float K(int matches, long score)
		{
			if (matches < 30 && score < 2300)
			{
				return 40;
			}
			else if (score < 2400)
			{
				return 20;
			}
			else
			{
				return 10;
			}
		}

		/// <summary>
		/// Own 1600 against 1400 gives 1 / (1 + 10^-0.5), about 0.76.
		/// </summary>
		private static float Expected(long scoreA, long scoreB)
		{
			return 1 / (1 + Mathf.Pow(10, (scoreB - scoreA) / 400.0f));
		}

		/// <summary>
		/// Rounds away from zero: 3.2 becomes 4 and -3.2 becomes -4.
		/// </summary>
		private static int Round(float v)
		{
			return v >= 0 ? Mathf.CeilToInt(v) : Mathf.FloorToInt(v);
		}

		/// <summary>
		/// Own 1600, others 1400, K 20, a loss: (0 - 0.76) * 20 = -15.2, rounded to -16. The clamp
		/// keeps the score from going below zero, so an own score of 10 loses only 10.
		/// </summary>
		private static long RankingDiff(OnlineRankingSystem.IRankingInfo ranks, List<OnlineMatch.User> users, bool draw, bool win)
		{
			long otherScore = GetOtherScore(users);
			float score = Score(draw, win);
			float k = K(ranks.MatchCount, ranks.OwnScore);
			float expected = Expected(ranks.OwnScore, otherScore);

			long diff = Round((score - expected) * k);
			if (ranks.OwnScore + diff < 0)
			{
				diff = -ranks.OwnScore;
			}

			return diff;
		}

		/// <summary>
		/// Changes the score only for a winner index inside the user list; a win means the winner
		/// is the local user.
		/// </summary>
		private void UpdateRankingScore(IGameResult results)
		{
			var ranks = currData.lobby.RankingInfo;
			var users = currData.match.RealMatch.Users;
			int winner = results.WinnerIndex();

			if (winner >= 0 && winner < users.Count)
			{
				var user = users[winner];

				long diff = RankingDiff(ranks, users,
					results.FullResults.draw, user.LobbyUser.IsLocal);
				ranks.IncrementOwnScore(diff);
			}
		}

		/// <summary>
		/// The penalty is computed as a non-draw loss, and only when the match has users.
		/// </summary>
		private void ForceRankingLoss()
		{
			// This function is used when a player aborts a match before the match has ended.
			// They will receive a penalty as if they lost the match.
			var users = currData.match.RealMatch.Users;
			var ranks = currData.lobby.RankingInfo;

			if (users.Count > 0)
			{
				long diff = RankingDiff(ranks, users, false, false);
				ranks.IncrementOwnScore(diff);
			}
		}

		/// <summary>
		/// Sets the local user idle, then handles, in order, the competitive abort penalty, the
		/// normal-end ranking update and results display, other ends, and finally errors.
		/// </summary>
		public void GameEnded(IGameResult results)
		{
			Debug.Log("Game ended");
			currData.match.LocalUser.LocalStatus = OnlineLobby.LocalStatus.Idle;
			var isSpectator = currData.match.HasSpectator(currData.match.LocalUser);
			if (!isSpectator && currData.lobby.IsCompetitive)
			{
				if (results.EndMode == GameRunner.EndMode.Cancel ||
				    results.EndMode == GameRunner.EndMode.ToMainMenu)
				{
					// Player aborted the match before the end result. Award penalty
					Debug.LogWarning("Player cancelled a competitive match, decrease score");
					ForceRankingLoss();
				}
			}
			if (results.EndMode == GameRunner.EndMode.Normal)
			{
				if (!isSpectator && currData.lobby.IsCompetitive)
				{
					UpdateRankingScore(results);
				}
				// If the connection checker fires, it clears the results and releases itself;
				// otherwise Rematch or the results callback releases it.
				var connCheck = OnlineConnectionChecker.CreateFreeChecker(currSys, (tag) =>
				{
					results.Clear();
					tag.Release();
					return OnlineConnectionChecker.ErrorMode.Wait;
				});
				results.DisplayResults(ResultsMode.Online, (res) =>
				{
					if (res.mode == ResultsReturnMode.Rematch)
					{
						Rematch(results, false, isSpectator, connCheck);
					}
					else if (res.mode == ResultsReturnMode.SelectCharacter)
					{
						Rematch(results, true, isSpectator, connCheck);
					}
					else
					{
						connCheck.Release();
						ResultsDone(results);
					}
				});
			}
			else
			{
				// Leaving to the main menu from a quick match skips the lobby and goes straight to
				// the main menu with lobby data cleared.
				if (results.EndMode == GameRunner.EndMode.ToMainMenu &&
					(results.Runner.IsOnlineQuickMatch ||
					 currSys.sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.QuickMatch))
				{
					currData.match.Cancel();
					OnlineLobbyContent.ClearData(currSys.sharedState);
					results.Clear();
					currSys.RequestSwitchScreen("mainmenu", null);
				}
				else
				{
					ResultsDone(results);
				}
			}

			// An Error end has already passed through ResultsDone above; quick-match errors then
			// also cancel the match and switch to the online menu before the error is handled.
			if (results.EndMode == GameRunner.EndMode.Error)
			{
				if (results.Runner.IsOnlineQuickMatch ||
					currSys.sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.QuickMatch)
				{
					currData.match.Cancel();
					results.Clear();
					currSys.RequestSwitchScreen("onlinemenu", null);
				}
				OnlineMenuContent.HandleOnlineError(currSys, new GameException(results.Error));
			}
		}
	}
}
