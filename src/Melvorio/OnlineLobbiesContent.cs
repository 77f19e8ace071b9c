/*
 * Shows a list of online lobbies and lets the player refresh it, join one, search for a specific
 * one, open invites or create a new lobby. ShowLobbies stores a searcher under a private key,
 * clears the results key and switches to this screen. The first MenuOpen then finds no results, so
 * it runs a wait screen that searches, stores the results and switches to the same screen again.
 * That second open draws the list and wires the buttons. Each search runs the stored searcher
 * alongside a clone given competitive filters from the player's rankings, and the two result sets
 * are merged.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Quatevik.Async;
using static Melvorio.OnlineRankingSystem;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using Photon.Pun;

namespace Melvorio
{
	public class OnlineLobbiesContent : MenuUpdatable
	{
		/// <summary>
		/// Shared-state key for the search results; MenuOpen uses its absence to decide between
		/// searching and displaying.
		/// </summary>
		public const string DataKey = "onlinelobbiesdata";
		private const string PrivDataKey = "onlinelobbiesdata_prv";

		/// <summary>
		/// Objects shown only while the list is empty and hidden otherwise.
		/// </summary>
		[SerializeField] private GameObject[] _noLobbiesObjects;
		[SerializeField] private GameObject _loadingIcon;
		[SerializeField] private GameObject _uiRoot;
		[SerializeField] private Transform _newMatchButton;
		[SerializeField] private MenuActionFunc _refresh;
		[SerializeField] private MenuActionFunc _createLobby;
		[SerializeField] private MenuActionFunc _createLobbyButton;
		[SerializeField] private MenuActionFunc _searchSpecific;
		[SerializeField] private MenuActionFunc _showInvites;
		[SerializeField] private MenuIntSource _numInvites;
		[SerializeField] private OnlineLobbyListItem _listItemBase;
		[SerializeField] private string _searchStr = "online_searching";
		[SerializeField] private string _createStr = "online_connecting";
		[SerializeField] private string _joinStr = "online_lobbies_joining_lobby";
		/// <summary>
		/// Seconds between automatic refreshes in MenuStateUpdate.
		/// </summary>
		[SerializeField] private float _refreshTime = 4f;
		[SerializeField] private bool _showCompetitiveLobbies;

		[SerializeField] private MenuInputFlow _inputFlow;

        private MenuSystem currSys;

		private MainInvitesListener invitesListener;
		private InvitesDelegateListener.Tag invitesTag;
		private PrivData privData;
		private List<OnlineLobbyListItem> listItemPool = new List<OnlineLobbyListItem>();

		/// <summary>
		/// Guards RefreshLobbies so that only one search runs at a time. It is set when a refresh
		/// starts and cleared when results arrive.
		/// </summary>
		private bool _isRefreshing;
		private float refreshTimer;
		/// <summary>
		/// Focus index saved before a refresh and restored, clamped to the new item count, after
		/// it.
		/// </summary>
		private int currentIdx;
		/// <summary>
		/// Static so it survives the screen switch: it is set when the initial wait fails, and it
		/// makes the next open that finds stored results go back to the online menu.
		/// </summary>
		public static bool canceled = false;
		/// <summary>
		/// Search mode used for every list search: one slot, sorted on the "lastactivity" key.
		/// </summary>
		private static OnlineLobbySearcher.SearchMode LobbiesSearchMode =
			OnlineLobbySearcher.SearchModeAll.Subclass(
				new OnlineLobbySearcher.SearchModeBuilder().Slots(1).Sorting("lastactivity", true));

		/// <summary>
		/// Alphabet for generated lobby passwords. It has 33 characters, so indices run from 0 to
		/// 32.
		/// </summary>
		private static string RandomChars = "abcdefghijklmnopqrstuvwy023456789";

		/// <summary>
		/// Clearing DataKey first makes sure MenuOpen runs a fresh search instead of showing stale
		/// results.
		/// </summary>
		public static void ShowLobbies(MenuSystem sys, OnlineLobbySearcher searcher)
		{
			sys.sharedState.ClearData(DataKey);
			sys.sharedState.StoreData(PrivDataKey, new PrivData(searcher));
			sys.RequestSwitchScreen("onlinelobbies");
		}

        public class Data
        {
            public OnlineLobbySearcher.LobbyResult[] lobbyResults;

            public Data(OnlineLobbySearcher.LobbyResult[] res)
            {
                lobbyResults = res;
            }
        }

        private class PrivData
		{
			public OnlineLobbySearcher searcher;

			public PrivData(OnlineLobbySearcher searcher)
			{
				this.searcher = searcher;
			}
		}

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
			_isRefreshing = false;
			// Forced on every open, so the competitive clone is always filtered here, whatever the
			// inspector value is.
			_showCompetitiveLobbies = true;
			_listItemBase.gameObject.SetActive(false);
			if (_loadingIcon.activeInHierarchy)
			{
				_loadingIcon.SetActive(false);
			}
			
            currSys = sys;
            // Kept in a field because later searches, lobby creation and specific search all clone
            // or reuse this searcher.
            privData = sharedState.GetData<PrivData>(PrivDataKey);
			if (_inputFlow != null)
			{
				_inputFlow.blockDirectionInput = false;
				_inputFlow.SetFocus(0);
				currentIdx = _inputFlow.GetCurrentIndex();
			}
			_createLobbyButton.Func = ClickedCreateLobby;

			Data data = sharedState.GetData<Data>(DataKey);

            // Results already stored means this is the second open, after the search-and-switch
            // below.
            if (data != null)
            {
                if(canceled)
                {
                    sys.RequestSwitchScreen("onlinemenu");
                    canceled = false;
                    return;
                }
				DisplayData(data);

				invitesListener = MainInvitesListener.Instance;
				if (invitesListener != null)
				{
					if (_showInvites != null)
					{
						_showInvites.Func = ClickedShowInvites;
					}
					if (_numInvites != null)
					{
						_numInvites.PushValue(invitesListener.InvitesCount);
					}
				}
				else if (_showInvites != null)
				{
					_showInvites.gameObject.SetActive(false);
				}
				// For as long as the tag stays active, every invite that arrives while this screen
				// is open is passed to GotInvite; MenuClose clears the tag.
				invitesTag = InvitesDelegateListener.Activate(gameObject, invitesListener, GotInvite);
				// This checks the pool filled by DisplayData just above. The create-lobby action
				// is only wired when at least one list item exists.
				if(listItemPool.Count == 0)
                {
					foreach(GameObject obj in _noLobbiesObjects)
                    {
						obj.SetActive(true);
                    }
                } else
                {
					foreach (GameObject obj in _noLobbiesObjects)
					{
						obj.SetActive(false);
					}
					if (_createLobby != null)
					{
						_createLobby.Func = ClickedCreateLobby;
					}
				}
				
				if (_searchSpecific != null)
				{
					_searchSpecific.Func = ClickedSearchSpecific;
				}

				if (_refresh != null)
				{
					_refresh.Func = RefreshLobbies;
				}

				// Starts a background refresh straight after showing the stored results.
				RefreshLobbies(null);
			}
			else
            {
				sys.ToggleLoadingIcon(true);
                canceled = false;
				if (_uiRoot != null)
				{
					_uiRoot.SetActive(false);
				}
				// With no results yet, the UI is hidden while the wait screen runs the search. On
				// success, the results are stored and this screen is reopened, which takes the
				// branch above.
				var jobretval = OnlineWaitScreen.Wait(sys, Localization.GetText(_searchStr), string.Empty, () =>
				{
					sys.ToggleLoadingIcon(false);
					OnlineMenuContent.OnlineData onlineData = OnlineMenuContent.GetData(sys.sharedState);
					SlapNetwork.IClient client = onlineData?.client ?? null;
					OnlineLobbySearcher searcher = privData.searcher.Clone();

					Func<Job> search = () => CombineSearches(LobbiesSearchMode, new OnlineLobbySearcher[] { privData.searcher, searcher }).Then((OnlineLobbySearcher.LobbyResult[] res) =>
					{
						Debug.Log("We have " + res.Length + " lobbies");
						sharedState.StoreData(DataKey, new Data(res));
						sys.RequestSwitchScreen("onlinelobbies");
					}, (Exception err) =>
					{
						ErrorReturn(sys, err, client);
					});
					// Rankings must be fetched first, because the clone's competitive filters
					// depend on them.
					if (_showCompetitiveLobbies)
					{
						return onlineData.GetRankings().Then((IRankingInfo rankings) =>
						{
							ApplyCompetitiveFilters(searcher, rankings);
							return search();
						});
					}
					return search();

				});
				// A failed or cancelled wait sets canceled, so a later open with stored data
				// returns to the online menu.
				jobretval.Catch((Exception err) =>
				{
					sys.ToggleLoadingIcon(false);
					canceled = true;
				});
			}
		}

		public override void MenuStateUpdate(MenuSystem.UpdContext upd)
        {
			// Accumulates frame time. For example, with the default of 4 seconds, a refresh fires
			// on the first frame where the total reaches 4, and the total then restarts at 0.
			refreshTimer += Time.deltaTime;
			if (refreshTimer >= _refreshTime)
			{
				refreshTimer = 0;
				RefreshLobbies(null);
			}
		}

		public override void MenuClose()
		{
			if (_inputFlow != null)
			{
				_inputFlow.blockDirectionInput = false;
			}
			if (invitesTag != null)
			{
				// Stops invite delivery to GotInvite once the screen closes.
				invitesTag.Clear();
			}
		}

		private void GotInvite(MainInvitesListener.Invite invite)
		{
			Debug.Log("OnlineLobbiesContent got invite");
			invite.Join();
		}

        /// <summary>
        /// When the shared handler returns true, this screen is requested again.
        /// </summary>
        private static void ErrorReturn(MenuSystem sys, Exception error, SlapNetwork.IClient client)
        {
            if (OnlineMenuContent.DeferOrHandleError(sys, error, client))
            {
                sys.RequestSwitchScreen("onlinelobbies");
            }
        }

        private void DisplayData(Data data)
        {
            Action<OnlineLobbyListItem> onClick = ClickedLobby;
            // ArrayUtility.MapComponentPool receives the template, the pool and the results, along
            // with a callback that applies each result to an item and routes its click to
            // ClickedLobby.
            ArrayUtility.MapComponentPool(_listItemBase, listItemPool, data.lobbyResults, (OnlineLobbyListItem item, OnlineLobbySearcher.LobbyResult d) =>
            {
                item.Apply(d, onClick);
            });
			if (data.lobbyResults.Length == 0)
			{
				foreach (GameObject obj in _noLobbiesObjects)
				{
					obj.SetActive(true);
				}
			}
			else
			{
				foreach (GameObject obj in _noLobbiesObjects)
				{
					obj.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Builds a 5- or 6-character password from RandomChars using a cryptographic RNG, then
		/// passes it through the platform's user-string filter.
		/// </summary>
		public static string GenerateLobbyPassword()
        {
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				// SecureRange(rng, 5, 7) reduces modulo 2. For example, a drawn value of 100 gives
				// 5 + 0 = 5, and 101 gives 6.
				int length = SecureRange(rng, 5, 7);
				char[] pass = new char[length];

				for (int i = 0; i < length; i++)
				{
					pass[i] = RandomChars[SecureRange(rng, 0, RandomChars.Length)];
				}

				return SlapNetwork.SlapNet.GetPlatform().FilterUserString(new string(pass));
			}
		}

		/// <summary>
		/// Returns a value in [min, max) by taking four random bytes as an unsigned integer modulo
		/// (max - min). The caller must keep max greater than min, or the modulo divides by zero.
		/// </summary>
		private static int SecureRange(RandomNumberGenerator rng, int min, int max)
		{
			byte[] buf = new byte[4];
			rng.GetBytes(buf);
			return min + (int)(BitConverter.ToUInt32(buf, 0) % (uint)(max - min));
		}

		/// <summary>
		/// Makes a searcher competitive: it adds the "comp" exclusive id and sets the ranking
		/// system's rules and the player's ranking info.
		/// </summary>
		private static void ApplyCompetitiveFilters(OnlineLobbySearcher searcher, IRankingInfo rankings)
		{
			searcher.AddExclusiveId("comp");
			searcher.SetCustomRules(rankings.SystemData.rules);
			searcher.SetRankingInfo(rankings);
		}

		/// <summary>
		/// Starts every searcher's search at once, and each completion appends its results to one
		/// shared list. Job.All waits for all of them, then copies the list. Order follows
		/// completion, and no duplicates are removed.
		/// </summary>
		private static Job<OnlineLobbySearcher.LobbyResult[]> CombineSearches(OnlineLobbySearcher.SearchMode mode, params OnlineLobbySearcher[] searchers)
		{
			List<Job> jobList = new List<Job>(searchers.Length);
			List<OnlineLobbySearcher.LobbyResult> result = new List<OnlineLobbySearcher.LobbyResult>();
			foreach (OnlineLobbySearcher searcher in searchers)
			{
				jobList.Add(searcher.SearchLobbies(mode).Then((OnlineLobbySearcher.LobbyResult[] res) =>
				{
					result.AddRange(res);
				}));
			}

			return Job.All(jobList).Then(() =>
			{
				return result.ToArray();
			});
		}

		/// <summary>
		/// Opens the lobby type chosen in the create dialog: closed lobbies get a generated
		/// password, and _mode adds the competitive start flag and filters.
		/// </summary>
		private void CreateLobby(bool closed, bool _mode)
		{
			currSys.ToggleLoadingIcon(true);
			MenuSystem sys = currSys;
			OnlineMenuContent.OnlineData od = OnlineMenuContent.GetData(sys.sharedState);
			SlapNetwork.IClient client = od.client;
			var x = privData;
			// A clone is used so that the competitive filters never touch the stored searcher.
			OnlineLobbySearcher searcher = x.searcher.Clone();
			var onCancel = new OnlineMenuContent.CancelTag();
			OnlineWaitScreen.Wait(sys, Localization.GetText(_createStr), null, () =>
			{
				currSys.ToggleLoadingIcon(false);
				return od.GetDefaultLobbyName().Then((string title) =>
				{
					OnlineLobby.StartMode startMode = OnlineLobby.StartMode.None;
					if (_mode)
					{
						startMode |= OnlineLobby.StartMode.Competitive;
					}
					OnlineLobbySearcher.StartParams startParams = closed ?
						OnlineLobbySearcher.DefaultClosedLobby(title, GenerateLobbyPassword(), startMode) :
						OnlineLobbySearcher.DefaultStartMode(title, startMode);
					Func<Job> start = () => OnlineMenuContent.QueueSearch(() =>
					{
						return searcher.StartLobby(startParams);
					}, onCancel).Then((OnlineLobby lobby) =>
					{
						// If the wait was cancelled before the lobby came back, the lobby is
						// closed again and the chain fails, so the lobby screen is not shown.
						if (onCancel.Canceled)
						{
							OnlineMenuContent.CloseLobby(lobby);
							throw new OperationCanceledException("Lobby creation canceled");
						}

						OnlineLobbyContent.Show(sys, new OnlineLobbyContent.Data(lobby));
					});
					if (_mode)
					{
						return od.GetRankings().Then((IRankingInfo rankings) =>
						{
							ApplyCompetitiveFilters(searcher, rankings);
							return start();
						});
					}
					return start();
				});
			}).Catch((Exception err) =>
			{
				currSys.ToggleLoadingIcon(false);
				// Marks the tag so that a queued start finishing later closes its lobby instead of
				// showing it.
				onCancel.Cancel();
				ErrorReturn(sys, err, client);
			});
		}

		/// <summary>
		/// Shared by the refresh button, the timer and MenuOpen. A call made while a refresh is
		/// running only logs.
		/// </summary>
		private void RefreshLobbies(object ctx)
		{
			if (!_isRefreshing)
			{
				if (_inputFlow != null)
				{
					// Directional input is blocked while the list is rebuilt, and the current
					// focus is remembered.
					_inputFlow.blockDirectionInput = true;
					currentIdx = _inputFlow.GetCurrentIndex();
				}
				refreshTimer = 0f;
				_isRefreshing = true;
				_loadingIcon.SetActive(true);
				OnlineMenuContent.OnlineData onlineData = OnlineMenuContent.GetData(currSys.sharedState);
				SlapNetwork.IClient client = onlineData?.client ?? null;
				OnlineLobbySearcher searcher = privData.searcher.Clone();
				Func<Job> search = () => CombineSearches(LobbiesSearchMode, new OnlineLobbySearcher[] { privData.searcher, searcher }).Then((OnlineLobbySearcher.LobbyResult[] res) =>
				{
					// Unity's overloaded null check skips the UI update if this component was
					// destroyed during the search.
					if (this != null)
					{
						Debug.Log("We have " + res.Length + " lobbies");
						Data data = new Data(res);
						DisplayData(data);
						_isRefreshing = false;
						_loadingIcon.SetActive(false);
						if (_inputFlow != null)
						{
							_inputFlow.blockDirectionInput = false;
							// Clamps the restored focus. For example, with a saved index of 5 and
							// 3 items, focus goes to index 2.
							if (currentIdx < _inputFlow.GetFlowchartCount())
							{
								_inputFlow.SetFocus(currentIdx);
							}
							else
							{
								_inputFlow.SetFocus(_inputFlow.GetFlowchartCount() - 1);
							}
						}
					}
				}, (Exception err) =>
				{
					ErrorReturn(currSys, err, client);
				});
				if (_showCompetitiveLobbies)
				{
					onlineData.GetRankings().Then((IRankingInfo rankings) =>
					{
						ApplyCompetitiveFilters(searcher, rankings);
						return search();
					});
				}
				else
				{
					search();
				}
			} else
            {
				Debug.Log("Already refreshing");
			}
		}

		/// <summary>
		/// Works like CreateLobby, with the same cancel-tag handling, but joins an existing result.
		/// </summary>
		private void JoinLobby(OnlineLobbySearcher.LobbyResult res)
		{
			currSys.ToggleLoadingIcon(true);
			MenuSystem sys = currSys;
			SlapNetwork.IClient client = OnlineMenuContent.GetData(sys.sharedState)?.client;
			var onCancel = new OnlineMenuContent.CancelTag();
			OnlineWaitScreen.Wait(sys, Localization.GetText(_joinStr), string.Empty, () =>
			{
				currSys.ToggleLoadingIcon(false);
				return OnlineMenuContent.QueueSearch(() =>
				{
					return res.Join();
				}, onCancel).Then((OnlineLobby lobby) =>
				{
					if (onCancel.Canceled)
					{
						OnlineMenuContent.CloseLobby(lobby);
						throw new OperationCanceledException("Lobby join canceled");
					}

					OnlineLobbyContent.Show(sys, new OnlineLobbyContent.Data(lobby));
				});
			}).Catch((Exception err) =>
			{
				currSys.ToggleLoadingIcon(false);
				onCancel.Cancel();
				ErrorReturn(sys, err, client);
			});
		}

		private void ClickedLobby(OnlineLobbyListItem item)
		{
			JoinLobby(item.Lobby);
		}

		private void ClickedShowInvites(object ctx)
		{
			MainInvitesListener listener = MainInvitesListener.Instance;
			List<MainInvitesListener.Invite> invites = new List<MainInvitesListener.Invite>();
			listener.GetAllInvites(invites);
			// Clears only the new-invitation state; the invites themselves stay until the popup
			// returns Clear.
			listener.ClearNewInvitations();
			MenuSystem sys = currSys;
			InvitesListPopup.Show(sys, invites.ToArray()).Then((InvitesListPopup.Result res) =>
			{
				if (res.mode == InvitesListPopup.Mode.Clear)
				{
					listener.ClearAllInvites();
				}
				else if (res.mode == InvitesListPopup.Mode.Join)
				{
					// The join is queued on the menu system rather than run inside the popup
					// callback.
					sys.QueueAction(() =>
					{
						res.selected.Join();
					});
				}
			}, (Exception err) =>
			{
				OnlineMenuContent.HandleOnlineError(sys, err);
			});
		}

		private void ClickedCreateLobby(object ctx)
		{
			MenuSystem sys = currSys;
			OnlineCreateLobby.Display(sys, "onlinecreatelobby").Then((OnlineCreateLobby.Result result) =>
			{
				// The dialog's privacy flag becomes the closed argument, and its competitive flag
				// becomes _mode.
				CreateLobby(result.privacy, result.competitive);
			}, (Exception err) =>
			{
				OnlineMenuContent.HandleOnlineError(sys, err);
			});
		}

		private void ClickedSearchSpecific(object ctx)
		{
			Debug.Log("Clicked online search lobby");
			MenuSystem sys = currSys;
			// The stored searcher is passed uncloned. A lobby picked in the search screen is
			// joined through the same path as a list click.
			OnlineSearchSpecificLobbyContent.Show(sys, privData.searcher).Then((OnlineLobbySearcher.LobbyResult res) =>
			{
				JoinLobby(res);
			}).Catch((Exception err) =>
			{
				OnlineMenuContent.HandleOnlineError(sys, err);
			});
		}
	}
}
