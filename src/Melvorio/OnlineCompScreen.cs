/*
 * Runs the competitive online menu and the staged ranked matchmaking that its buttons start. The
 * first MenuOpen has no Data in the shared state, so it waits for rankings, builds a competitive
 * lobby searcher, stores both under DataKey and requests the competitive screen again. A later
 * MenuOpen finds that Data and fills the player panel and the button handlers. RankingSearch runs
 * RankingSearchFlow as a coroutine job. The flow joins a lobby, then makes match requests that
 * loosen over time. The shared JobTag is settled by whichever helper finishes or fails the search.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Quatevik.Async;
using SlapNetwork;

using OnlineMenuContent = Melvorio.OnlineMenuContent;

namespace Melvorio {
	public class OnlineCompScreen : MenuUpdatable {
		public const string DataKey = "compdata";

		/// <summary>
		/// Holds the rankings and the prepared searcher together. MenuOpen stores it under DataKey,
		/// and ClickedBack removes it.
		/// </summary>
		public class Data {
			public OnlineRankingSystem.IRankingInfo rankingData;
			public OnlineLobbySearcher rankingSearcher;

			public Data(OnlineRankingSystem.IRankingInfo data, OnlineLobbySearcher searcher) {
				rankingData = data;
				rankingSearcher = searcher;
			}
		}

		[SerializeField] private string _connectStr = "online_connecting";
		[SerializeField] private string _searchStr = "online_searching";
		[SerializeField] private MenuActionFunc _onQuickplay;
		[SerializeField] private MenuActionFunc _onLobbies;
		[SerializeField] private MenuActionFunc _onBack;
		[SerializeField] private PlayerInformation _playerInformation;

		MenuSystem currSys;
		OnlineMenuContent.OnlineData onlineData;

		Data currData = null;

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
			currSys = sys;

			OnlineMenuContent.OnlineData onlineData = OnlineMenuContent.GetData(sharedState);

			// Without the online data there is no client or searcher to use, so the screen backs
			// out and reports an error.
			if (onlineData == null) {
				sys.RequestBack();
				OnlineMenuContent.HandleOnlineError(sys, new System.Exception("No online menu data"));
				return;
			}

			Data data = sharedState.GetData<Data>(DataKey);

			// First entry: fetch the rankings behind a wait screen and store the prepared Data.
			// The screen is then requested again, and the next MenuOpen skips this branch.
			if (data == null) {
				OnlineWaitScreen.Wait(sys, _connectStr, null, () => {
					return onlineData.GetRankings().Then((OnlineRankingSystem.IRankingInfo rankings) => {
						// The competitive id, rules and ranking info are set on a clone, not on
						// onlineData.lobbySearcher itself.
						OnlineLobbySearcher searcher = onlineData.lobbySearcher.Clone();

						searcher.AddExclusiveId("comp");

						searcher.SetCustomRules(rankings.SystemData.rules);
						searcher.SetRankingInfo(rankings);

						sharedState.StoreData(DataKey, new Data(rankings, searcher));

						sys.RequestSwitchScreen("onlinecompetitive", null, true, false);
					});
				}).Catch((System.Exception err) => {
					OnlineMenuContent.HandleOnlineError(sys, err);

					sys.RequestBack();
				});

				return;
			}

			Debug.Log("Online competitive set up and ready");

			this.currData = data;
			this.onlineData = onlineData;

			int spriteId = OptionsSystem.Instance.Profile.SpriteId;
			string playerName = "";
			long rankScore = 0;

			// Both callbacks set locals and refresh the panel, so results that arrive after the
			// first SetPlayerInformation call still reach it.
			onlineData.client.User.GetUsername().Then(_name => {
				playerName = _name;
				_playerInformation.SetPlayerInformation(spriteId, playerName, rankScore, true, false, true, false);
			});
			onlineData.GetRankings().Then(rankings => {
				rankScore = rankings.OwnScore;
				_playerInformation.SetPlayerInformation(spriteId, playerName, rankScore, true, false, true, false);
			});

			// Draws the panel straight away with an empty name and a score of 0. The callbacks
			// above redraw it as each value arrives.
			_playerInformation.SetPlayerInformation(spriteId, playerName, rankScore, true, false, true, false);

			_onQuickplay.Func = ClickedQuickPlay;
			_onLobbies.Func = ClickedLobbies;

			_onBack.Func = ClickedBack;
		}

		void ClickedQuickPlay(object ctx) {
			OnlineMenuContent.StartQuickPlay(currSys, currData.rankingSearcher, _searchStr);
		}

		void ClickedLobbies(object ctx) {
			OnlineLobbiesContent.ShowLobbies(currSys, currData.rankingSearcher);
		}

		/// <summary>
		/// Removing the Data here makes the next visit fetch the rankings and rebuild the searcher.
		/// </summary>
		void ClickedBack(object ctx) {
			currSys.sharedState.ClearData(DataKey);
			currSys.RequestBack();
		}

		/// <summary>
		/// Adds two filters: the lobby's minKey value must be at least min, and its maxKey value at
		/// most max.
		/// </summary>
		static OnlineLobbySearcher.SearchModeBuilder AddRange(OnlineLobbySearcher.SearchModeBuilder builder, string minKey, string maxKey, int min, int max) {
			return builder
				.NumberFilter(minKey, min, LobbySearchParams.NumComparison.GreaterEqual)
				.NumberFilter(maxKey, max, LobbySearchParams.NumComparison.LessEqual);
		}

		/// <summary>
		/// The lower bound is clamped at 0. For example, rank 30 with range 100 gives a range of 0
		/// to 130, and the lobby must have one free slot.
		/// </summary>
		static OnlineLobbySearcher.SearchMode SearchRankRange(int rank, int range) {
			OnlineLobbySearcher.SearchModeBuilder res = AddRange(new OnlineLobbySearcher.SearchModeBuilder(), "minrank", "maxrank", Mathf.Max(0, rank - range), rank + range)
				.Slots(1);

			return new OnlineLobbySearcher.SearchMode(res);
		}

		/// <summary>
		/// Returns early if the request gives no match. Otherwise it polls once per frame until the
		/// user cancels, a second user joins, or the timeout runs out. Only cancel and success call
		/// stop and settle the tag; a timeout cancels the match and returns, so the caller can try
		/// its next stage.
		/// </summary>
		static IEnumerator DoRankSearch(OnlineLobby.MatchRequestBuilder req, OnlineLobby lobby, float timeout, OnlineMenuContent.CancelTag onCancel, Quatevik.Async.JobTag<OnlineLobby.Match> tag, System.Action stop) {
			OnlineLobby.Match match = null;

			// Cancels a wait left over from an earlier stage before a new match is requested.
			if (lobby.LocalUser.Match != null) {
				yield return lobby.LocalUser.Match.CancelWait().WaitCoroutine();
			}

			yield return lobby.RequestMatch(req).Job.WaitCoroutine((OnlineLobby.Match res) => match = res, (System.Exception err) => Debug.LogException(err));

			while (true) {
				// A failed RequestMatch only logs its exception, so match stays null and this
				// stage ends.
				if (match == null){

					break;
				}

				yield return null;

				timeout -= Time.deltaTime;
			

				// On cancel, the match and the lobby are both closed before the tag is rejected.
				if (onCancel.Canceled) {
					stop();
					match.Cancel();

					yield return OnlineMenuContent.CloseLobby(lobby).WaitCoroutine((System.Exception err) => Debug.LogException(err));

					tag.Reject(new System.OperationCanceledException("User cancel"));
					yield break;
				}
				if (match.NumUsers > 1) {
					stop();

					tag.Resolve(match);
					yield break;
				}

				if (timeout <= 0.0f) {
					match.Cancel();
					break;
				}
			}
		}

		/// <summary>
		/// Joins the best lobby for searchMode or starts a competitive one, and passes it to res.
		/// If no lobby comes back, stop is called; the tag is rejected only if the join reported an
		/// error.
		/// </summary>
		static IEnumerator GetLobby(OnlineLobbySearcher searcher, OnlineLobbySearcher.SearchMode searchMode, OnlineMenuContent.CancelTag onCancel,
				Quatevik.Async.JobTag<OnlineLobby.Match> tag, System.Action stop, System.Action<OnlineLobby> res) {

			OnlineLobbySearcher.StartParams startParams = OnlineLobbySearcher.DefaultStartMode("Comp. Lobby", OnlineLobby.StartMode.Competitive);
			OnlineLobby lobby = null;

			yield return searcher.JoinBestOrStart(searchMode, startParams).WaitCoroutine((OnlineLobby _lobby) => {
				lobby = _lobby;
			}, (System.Exception err) => {
				tag.Reject(err);
			});

			if (lobby == null){
				stop();
				yield break;
			}

			// The join may finish after the user cancels, so the new lobby is closed again.
			if (onCancel.Canceled) {
				yield return OnlineMenuContent.CloseLobby(lobby).WaitCoroutine((System.Exception err) => Debug.LogException(err));
				stop();
				tag.Reject(new System.OperationCanceledException("User cancel"));
				yield break;
			}

			res(lobby);
		}

		static IEnumerator GetRankLobby(int rank, int range, OnlineLobbySearcher searcher, OnlineMenuContent.CancelTag onCancel,
				Quatevik.Async.JobTag<OnlineLobby.Match> tag, System.Action stop, System.Action<OnlineLobby> res) {
			
			OnlineLobbySearcher.SearchMode searchMode = SearchRankRange(rank, range);

			yield return GetLobby(searcher, searchMode, onCancel, tag, stop, res);
		}

		static IEnumerator LeaveLobby(OnlineLobby lobby) {
			yield return OnlineMenuContent.CloseLobby(lobby).WaitCoroutine((System.Exception err) => {
				Debug.LogException(err);
			});
		}

		/// <summary>
		/// Search stages: a lobby within rank ±100, then requests of 60 s and 120 s. Next, a lobby
		/// within ±200 and a 120 s request. If the lobby is still empty, any lobby with a free
		/// slot, then a final 120 s request with no rank limit. It ends with a TimeoutException. A
		/// match, a cancel or a failed join ends the flow early.
		/// </summary>
		static IEnumerator RankingSearchFlow(int rank, int matchesPlayed, OnlineLobbySearcher searcher, OnlineMenuContent.CancelTag onCancel,
				JobTag<OnlineLobby.Match> tag) {

			// Set through the stop callbacks once a helper has settled the tag or found no lobby.
			// Each stage checks it before going on.
			bool stop = false;

			yield return OnlineMenuContent.WaitForSearch(onCancel).WaitCoroutine();

			// A cancel before the search starts rejects the tag, so the job settles.
			if (onCancel.Canceled) {
				Debug.LogWarning("Rank search canceled early");
				tag.Reject(new System.OperationCanceledException("User cancel"));
				yield break;
			}

			OnlineLobby lobby = null;

			yield return GetRankLobby(rank, 100, searcher, onCancel, tag, () => stop = true, (OnlineLobby res) => {
				lobby = res;
			});

			if (stop) {
				yield break;
			}

			OnlineLobby.MatchRequestBuilder req = lobby.MakeRequestBuilder().Mode(OnlineLobby.Match.RequestMode.Competitive);

			// Players with fewer than 15 matches first ask for MatchCount(15). Others start at a
			// rank difference of 50.
			if (matchesPlayed < 15) {
				req = req.MatchCount(15);
			} else {
				req = req.RankDiff(50);
			}

			yield return DoRankSearch(req, lobby, 60.0f, onCancel, tag, () => stop = true);

			if (stop) {
				yield break;
			}

			// Same lobby, new request: newer players move to a rank difference of 50, and others
			// drop the rank limit.
			req = lobby.MakeRequestBuilder().Mode(OnlineLobby.Match.RequestMode.Competitive);

			if (matchesPlayed < 15) {
				req = req.RankDiff(50);
			}

			yield return DoRankSearch(req, lobby, 120.0f, onCancel, tag, () => stop = true);

			if (stop) {
				yield break;
			}

			yield return LeaveLobby(lobby);

			yield return GetRankLobby(rank, 200, searcher, onCancel, tag, () => stop = true, (OnlineLobby res) => {
				lobby = res;
			});

			if (stop) {
				yield break;
			}

			req = lobby.MakeRequestBuilder().Mode(OnlineLobby.Match.RequestMode.Competitive);

			if (matchesPlayed < 15) {
				req = req.RankDiff(100);
			}

			yield return DoRankSearch(req, lobby, 120.0f, onCancel, tag, () => stop = true);

			if (stop) {
				yield break;
			}

			// A lobby with only this user in it is left in favour of any lobby with one free slot.
			if (lobby.NumUsers == 1) {
				yield return LeaveLobby(lobby);

				yield return GetLobby(searcher, OnlineLobbySearcher.SearchModeAll.Subclass(new OnlineLobbySearcher.SearchModeBuilder()
					.Slots(1)), onCancel, tag, () => stop = true, (OnlineLobby res) => {
					lobby = res;
				});

				if (stop) {
					yield break;
				}
			}

			req = lobby.MakeRequestBuilder().Mode(OnlineLobby.Match.RequestMode.Competitive);

			yield return DoRankSearch(req, lobby, 120.0f, onCancel, tag, () => stop = true);

			if (stop) {
				yield break;
			}

			// The lobby is left before the final reject, so a timed-out search does not stay in
			// it.
			yield return LeaveLobby(lobby);

			tag.Reject(new System.TimeoutException("Ranked search timed out"));
		}

		/// <summary>
		/// Returns at once. The job settles when the flow resolves the tag with a match or rejects
		/// it.
		/// </summary>
		public static Quatevik.Async.Job<OnlineLobby.Match> RankingSearch(int rank, int matchesPlayed, OnlineLobbySearcher searcher,
				OnlineMenuContent.CancelTag cancel) {

			return SlapNetwork.Impl.SlapNetMessagePump.RunCoroutineJob<OnlineLobby.Match>((Quatevik.Async.JobTag<OnlineLobby.Match> tag) => {
				return RankingSearchFlow(rank, matchesPlayed, searcher, cancel, tag);
			});
		}
	}
}
