/*
 * Runs the online main menu: when the menu opens without a connected client it connects from a
 * wait screen, stores an OnlineData bundle in the shared menu state, and switches to "onlinemenu"
 * again so MenuOpen re-runs in its connected branch and wires the buttons. Quick play, competitive
 * search and lobby joins are static flows that show a wait screen, build a cloned lobby searcher
 * and route failures through DeferOrHandleError. Lobby searches run one at a time through a static
 * queue, and each waits for the latest pending lobby close in gCloseLobbyJob first. OpenOnlineMenu
 * leaves a PrivateData entry that MenuOpen consumes, resolving or rejecting the caller's job.
 */
using Quatevik.Async;
using SlapNetwork;
using SlapNetwork.Impl;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class OnlineMenuContent : MenuUpdatable
    {
        /// <summary>
        /// Shared-state key for the OnlineData of the current connection; GetData reads it and
        /// Reconnect clears it to force a new connect.
        /// </summary>
        public const string DataKey = "onlinedata";
        /// <summary>
        /// Key for the PrivateData left by OpenOnlineMenu. MenuOpen consumes it on success in the
        /// connected branch, or on a failed connect.
        /// </summary>
        const string PrivDataKey = "onlinedata_priv";

        /// <summary>
        /// Most recent lobby-close job. A close only clears it if it is still the latest, so an
        /// older close finishing does not hide a newer one.
        /// </summary>
        static Job gCloseLobbyJob = null;

        /// <summary>
        /// One static queue shared by every instance, so searches from any screen never overlap.
        /// </summary>
        static SearcherState gSearcherState = new SearcherState();

        [SerializeField]
        string _connectStr = "online_connecting";

        [SerializeField]
        string _searchStr = "online_searching";

        [SerializeField]
        string _joinStr = "online_lobbies_joining_lobby";

        [SerializeField]
        GameObject _uiRoot;

        [SerializeField]
        MenuActionFunc _competitiveBtn;

        [SerializeField]
        MenuActionFunc _quickplayBtn;

        [SerializeField]
        MenuActionFunc _lobbiesBtn;

        [SerializeField]
        MenuBoolSource _enableCrossplay;

        [SerializeField]
        MenuActionFunc _profileBtn;

        [SerializeField]
        MenuActionFunc _largeProfileBtn;

        [SerializeField]
        OnlineRegionInfo _currRegionInfo;

        [SerializeField]
        MenuActionFunc _setRegionBtn;

        [SerializeField]
        PlayerInformation _playerInformation;

        [SerializeField]
        MenuBackground _prefabMenuBackground;

        MenuSystem currSys;

        OnlineData currData;
        /// <summary>
        /// Registration for the crossplay toggle callback; MenuClose clears it.
        /// </summary>
        MenuValueSource<bool>.Tag crossplayTag;
        OptionsSystem.OnlineOptions options;
        /// <summary>
        /// Set once the crossplay toggle changes, so MenuClose flushes the options only when
        /// something changed.
        /// </summary>
        bool crossplayChange;

        /// <summary>
        /// Quick-play search: the all-lobbies mode narrowed to 2 slots and sorted on "lastactivity"
        /// with the flag set to true.
        /// </summary>
        static OnlineLobbySearcher.SearchMode QuickSearchMode = OnlineLobbySearcher.SearchModeAll.Subclass(
            new OnlineLobbySearcher.SearchModeBuilder { }
            .Slots(2)
            .Sorting("lastactivity", true)
        );

        /// <summary>
        /// Null, empty or whitespace names become "Unnamed lobby"; any other name is returned after
        /// the platform's user-string filter, e.g. "   " gives "Unnamed lobby".
        /// </summary>
        public static string DecorateLobbyName(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                return "Unnamed lobby";

            username = SlapNet.GetPlatform().FilterUserString(username);
            return username;
        }

        /// <summary>
        /// Leaves the lobby, then waits one second of message pumping before the job completes.
        /// Success and failure are both logged and clear gCloseLobbyJob only if it still holds this
        /// job. `job` is declared before it is assigned so the continuations can compare against
        /// it. A null lobby returns a resolved job and leaves gCloseLobbyJob as it is.
        /// </summary>
        public static Job CloseLobby(OnlineLobby lobby)
        {
            if (lobby != null)
            {
                Job job = null;
                job = lobby.Leave()
                    .Then(res => SlapNetMessagePump.Wait(1f))
                    .Then(() =>
                    {
                        Debug.Log("Lobby closed");
                        if (job == gCloseLobbyJob)
                            gCloseLobbyJob = null;
                    }, err =>
                    {
                        Debug.LogException(err);
                        if (job == gCloseLobbyJob)
                            gCloseLobbyJob = null;
                    });
                gCloseLobbyJob = job;
                return job;
            }
            return Job.Resolved();
        }

        /// <summary>
        /// Joins, searches and queued jobs call this first so they do not start while a lobby is
        /// still being left.
        /// </summary>
        public static Job WaitForLobbyClose()
        {
            if (gCloseLobbyJob != null)
            {
                Debug.Log("Waiting for lobby close");
                return gCloseLobbyJob;
            }
            return Job.Resolved();
        }

        /// <summary>
        /// Runs the job factory after all earlier queued searches and any pending lobby close; it
        /// is skipped if cancelTag is canceled while still queued.
        /// </summary>
        public static Job<T> QueueSearch<T>(Func<Job<T>> job, CancelTag cancelTag)
        {
            return gSearcherState.Search(job, cancelTag);
        }

        /// <summary>
        /// Queues a no-op search, so the returned job completes only after every search queued
        /// before it has run.
        /// </summary>
        public static Job WaitForSearch(CancelTag cancelTag)
        {
            return QueueSearch(DummyJob, cancelTag).Then(v => { });
        }

        static Job<int> DummyJob()
        {
            return Job.Resolved(0);
        }

        /// <summary>
        /// One-way flag: once Cancel is called it stays canceled. Only queued entries and the
        /// quick-play continuations check it.
        /// </summary>
        public class CancelTag
        {
            public bool Canceled { get; private set; }
            public void Cancel()
            {
                Canceled = true;
            }
        }

        /// <summary>
        /// currJob is non-null while a search runs. New states start at once when it is null and
        /// are enqueued otherwise.
        /// </summary>
        class SearcherState
        {
            Job currJob;
            class State
            {
                public Func<Job> job;
                public CancelTag cancelTag;
            }

            Queue<State> states = new Queue<State>();

            /// <summary>
            /// Dequeues states in FIFO order and silently drops canceled ones; a dropped entry's
            /// JobTag is neither resolved nor rejected. The first live state runs with Next chained
            /// after it, so the queue drains one job at a time. When the queue is empty currJob
            /// becomes null, which lets the next HandleState start immediately.
            /// </summary>
            Job Next()
            {
                while (states.Count > 0)
                {
                    var state = states.Dequeue();
                    if (state.cancelTag.Canceled)
                    {
                        Debug.Log("Skipping canceled job");
                        continue;
                    }
                    Debug.Log("Starting next queued job");

                    // currJob is only updated while still marked busy, so a synchronously finished
                    // chain that already reset it to null is not marked busy again.
                    var job = state.job().Then(Next);
                    if (currJob != null)
                        currJob = job;
                    return job;
                }
                currJob = null;
                return Job.Resolved();
            }

            /// <summary>
            /// Sets currJob to a resolved placeholder before starting, so the queue counts as busy
            /// even while state.job() runs. If that job and the Next chain finish synchronously,
            /// Next sets currJob to null. The null check then keeps it idle instead of storing the
            /// finished job. Failures are logged and the queue still advances through Next.
            /// </summary>
            void HandleState(State state)
            {
                if (currJob == null)
                {
                    currJob = Job.Resolved();
                    var job = state.job().Then(Next, err =>
                    {
                        Debug.LogException(err);
                        return Next();
                    });
                    if (currJob != null)
                        currJob = job;
                } else
                {
                    Debug.Log("Enqueuing search job");
                    states.Enqueue(state);
                }
            }

            /// <summary>
            /// A null tag is replaced by a fresh one that is never canceled. The state waits for
            /// any lobby close, runs func, and forwards its value or error to jtag, whose job is
            /// what callers receive.
            /// </summary>
            public Job<T> Search<T>(Func<Job<T>> func, CancelTag ctag)
            {
                if (ctag == null)
                    ctag = new CancelTag();

                var jtag = new JobTag<T>();
                var state = new State { cancelTag = ctag };
                state.job = () => WaitForLobbyClose()
                        .Then(() => func())
                        .Then(v => jtag.Resolve(v), err => jtag.Reject(err));
                HandleState(state);
                return jtag.Job;
            }
        }

        /// <summary>
        /// Per-connection objects stored under DataKey; the lobby searcher, connections and block
        /// list are all built on the same client.
        /// </summary>
        public class OnlineData
        {
            public IClient client;
            public OnlineLobbySearcher lobbySearcher;
            public OnlineConnections onlineConns;
            public OnlineBlockList localBlocklist;

            /// <summary>
            /// Cached rankings after the first successful request.
            /// </summary>
            OnlineRankingSystem.IRankingInfo rankings;
            /// <summary>
            /// In-flight request shared by concurrent callers; reset on success or failure.
            /// </summary>
            Job<OnlineRankingSystem.IRankingInfo> rankingJob;

            /// <summary>
            /// Cached rankings return at once. Otherwise every caller shares one request until it
            /// finishes. Success caches the result. Failure clears the job and rethrows, so the
            /// caller sees the error and the next call starts a new request.
            /// </summary>
            public Job<OnlineRankingSystem.IRankingInfo> GetRankings()
            {
                if (rankings != null)
                    return Job.Resolved(rankings);

                if (rankingJob == null)
                {
                    rankingJob = OnlineRankingSystem.RequestRankings(client.User)
                       .Then(r =>
                       {
                           rankingJob = null;
                           return rankings = r;
                       }, err =>
                       {
                           rankingJob = null;
                           throw err;
                       });

                }
                return rankingJob;
            }

            public Job<string> GetDefaultLobbyName()
            {
                return client.User.GetUsername()
                    .Then(name => OnlineMenuContent.DecorateLobbyName(name));
            }

            /// <summary>
            /// Disconnects and closes connections. Loaded rankings are closed now. A request still
            /// in flight closes them once it completes. With neither, nothing is closed.
            /// </summary>
            public void Clear()
            {
                client.Disconnect();
                onlineConns.Close();

                if (rankings != null)
                {
                    rankings.Close();
                }
                else
                {
                    rankingJob?.Then(r => r.Close());
                }
            }
        }

        /// <summary>
        /// Carries the caller's JobTag from OpenOnlineMenu and an optional region token that
        /// overrides the preferred region when connecting.
        /// </summary>
        class PrivateData
        {
            public JobTag<OnlineMenuContent> openJob;
            public string wantedRegion;

            public PrivateData(JobTag<OnlineMenuContent> openJob, string wantedRegion)
            {
                this.openJob = openJob;
                this.wantedRegion = wantedRegion;
            }
        }

        /// <summary>
        /// Returns null when nothing is stored under DataKey or the stored value is another type.
        /// </summary>
        public static OnlineData GetData(MenuSharedState state)
        {
            return state.GetData(DataKey) as OnlineData;
        }

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            currSys = sys;

            options = OptionsSystem.Instance.Online;

            var data = GetData(sharedState);
            currData = data;
            var privData = sharedState.GetData<PrivateData>(PrivDataKey);

            // Not-connected path: stale data is cleared and the UI hidden. The connect runs in a
            // wait screen, then the screen is requested again. The second MenuOpen finds connected
            // data and resolves privData there, so privData is not cleared on success here.
            if (data == null || data.client.ConnectionStatus != ConnectionStatus.Connected)
            {
                sys.ToggleLoadingIcon(true);

                if (data == null)
                    Debug.Log("got no dat");
                else
                {
                    Debug.Log(data.client.ConnectionStatus);
                    data.Clear();
                }

                if (_uiRoot != null)
                    _uiRoot.SetActive(false);

                // Removed before connecting so a failed attempt leaves no stale data behind.
                sharedState.ClearData(DataKey);
                OnlineWaitScreen.Wait(
                    sys,
                    Localization.GetText(_connectStr),
                    string.Empty,
                    () =>
                    {
                        sys.ToggleLoadingIcon(false);
                        var cp = new ConnectParams();

                        // The options' preferred region is used first. A non-blank wanted region
                        // from OpenOnlineMenu replaces it. With neither, regionToken is left
                        // unset.
                        RegionData regInfo;
                        if (options.GetPreferredRegion(out regInfo))
                            cp.regionToken = regInfo.token;

                        if (privData != null && !string.IsNullOrWhiteSpace(privData.wantedRegion))
                            cp.regionToken = privData.wantedRegion;

                        return SlapNet.GetNetwork().Connect(SlapNet.GetPlatform(), cp)
                        .Then(SlapNet.PushToUnityThread)
                        .Then(client =>
                        {
                            data = new OnlineData();

                            data.client = client;
                            var userData = new UserData();
                            // The profile sprite id travels with the user as "spriteId".
                            userData.AddInt("spriteId", OptionsSystem.Instance.Profile.SpriteId);
                            data.client.SetUserData(userData);

                            data.onlineConns = new OnlineConnections(client);
                            data.localBlocklist = OnlineBlockListLoader.LocalBlockList;
                            data.lobbySearcher = new OnlineLobbySearcher(client, data.onlineConns, data.localBlocklist);
                            sharedState.StoreData(DataKey, data);
                        }, err => { throw new ConnectionException("connection error: " + err.Message, err); });
                    })
                
                .Then(() =>
                {
                    // Re-entering "onlinemenu" makes MenuOpen run again, now with stored connected
                    // data.
                    sys.RequestSwitchScreen("onlinemenu", null, true, false);
                }, err =>
                {
                    // On failure the user goes back to the main menu, and a pending OpenOnlineMenu
                    // caller gets the error.
                    sys.ToggleLoadingIcon(false);
                    HandleOnlineError(sys, err);
                    sys.RequestSwitchScreen("mainmenu", null, true, false);
                    if (privData != null)
                    {
                        sharedState.ClearData(PrivDataKey);
                        privData.openJob.Reject(err);
                    }
                });

            } else
            {
                // Same object as the field; the local shadows it for the rest of this branch.
                var currData = data;

                // Lobby data left over from a lobby screen is cleared before the menu is used.
                var existingLobby = sharedState.GetData<OnlineLobbyContent.Data>("online_lobbydata");
                if (existingLobby != null && existingLobby.lobby != null)
                {
                    Debug.LogError("Entered online menu with active lobby data, this should not happen. Clearing it");
                    OnlineLobbyContent.ClearData(sharedState);
                }

                // Each button receives the OnlineData as its state argument; the handlers cast it
                // back.
                _competitiveBtn.SetFunc(Competitive, data);
                _quickplayBtn.SetFunc(QuickPlay, data);
                _lobbiesBtn.SetFunc(Lobbies, data);
                _largeProfileBtn.SetFunc(Profile, data);
                _profileBtn.SetFunc(Profile, data);

                // The toggle object is deactivated, yet its value is still synced and registered
                // below.
                if (_enableCrossplay != null)
                    _enableCrossplay.gameObject.SetActive(false);
                _profileBtn.gameObject.SetActive(false);
                _largeProfileBtn.gameObject.SetActive(true);

                if (_enableCrossplay != null)
                {
                    // An exclusive id on the searcher means crossplay is off. When that disagrees
                    // with RestrictPlatform, the option wins. E.g. RestrictPlatform true with no
                    // exclusive id: false != true, so SetCrossplay(false) restricts to this
                    // platform.
                    if (data.lobbySearcher.HasExclusiveId() != options.RestrictPlatform)
                    {
                        SetCrossplay(!options.RestrictPlatform);
                    }
                    crossplayTag = _enableCrossplay.PushAndRegister(!data.lobbySearcher.HasExclusiveId(), CrossplayChange);
                }

                var user = currData.client.User;

                var spriteId = OptionsSystem.Instance.Profile.SpriteId;
                // name is filled when the username job completes; SetPlayerInformation uses
                // whatever name holds when the rankings arrive.
                var name = "";
                long rank = 0;
                user.GetUsername()
                    .Then(_name =>
                    {
                        return name = _name;
                    });

                currData.GetRankings().Then(rankings =>
                {
                    rank = rankings.OwnScore;
                    _playerInformation.SetPlayerInformation(spriteId, name, rank);
                });

                if (_currRegionInfo != null)
                {
                    RegionData regData;
                    // Shows the connected region when the client reports one, otherwise hides the
                    // region panel.
                    if (currData.client.CurrentRegion(out regData))
                        _currRegionInfo.Apply(regData);
                    else
                        _currRegionInfo.Hide();
                }

                if (_setRegionBtn != null)
                    _setRegionBtn.Func = SetRegion;

                // The menu is ready, so the OpenOnlineMenu caller is resolved with this instance
                // and the request is removed.
                if (privData != null)
                {
                    sharedState.ClearData(PrivDataKey);
                    privData.openJob.Resolve(this);
                }
            }

            // Runs on both paths, including the not-connected one whose UI is hidden.
            sys.CheckMenuBackground();
        }

        /// <summary>
        /// Requests a match with the default request. The pending match is also handed out so a
        /// caller can cancel it if a later step fails.
        /// </summary>
        static Job<OnlineLobby.Match> JoinOrCreate(OnlineLobby lobby, out OnlineLobby.PendingMatch pm)
        {
            pm = lobby.RequestMatch(OnlineLobby.DefaultMatchRequest);
            return pm.Job;
        }

        /// <summary>
        /// Shows the lobby screen and locks the match flow once that screen exists.
        /// </summary>
        public static void StartQuickMatch(MenuSystem sys, OnlineLobby lobby, OnlineLobby.Match match)
        {
            OnlineLobbyContent.Show(sys, new OnlineLobbyContent.Data(lobby), true, menuScreen =>
            {
                OnlineLobbyContent.LockMatchFlow(sys, lobby, match);
            });
        }

        /// <summary>
        /// Works on a clone tagged "quick" so the menu's shared searcher keeps its own settings.
        /// The search is queued. After it and after the match request, a canceled tag leaves the
        /// lobby and throws OperationCanceledException, which HandleOnlineError only logs. The
        /// catch cancels the tag so a still-queued search is skipped. Cleanup and the return to
        /// "onlinemenu" happen only when the error is handled, not when deferred.
        /// </summary>
        public static void StartQuickPlay(MenuSystem sys, OnlineLobbySearcher searcher, string searchStr)
        {
            sys.ToggleLoadingIcon(true);

            var client = GetData(sys.sharedState)?.client;
            // Set here and not reset in this method.
            sys.sharedState.inOnlineQuickPlay = true;

            OnlineLobby.PendingMatch pendingMatch = null;
            OnlineLobby onlineLobby = null;
            var cancelTag = new CancelTag();

            searcher = searcher.Clone();
            searcher.AddExclusiveId("quick");

            OnlineWaitScreen.Wait(
                sys,
                Localization.GetText(searchStr),
                string.Empty,
                () =>
                {
                    sys.ToggleLoadingIcon(false);
                    OnlineLobby lobby = null;

                    var startMode = OnlineLobby.StartMode.Quickplay;
                    // The competitive flag is added to quick play only when the searcher carries
                    // ranking info.
                    if (searcher.HasRankingInfo())
                        startMode |= OnlineLobby.StartMode.Competitive;

                    return QueueSearch(() =>
                    {
                        return searcher.JoinBestOrStart(QuickSearchMode,
                            OnlineLobbySearcher.DefaultStartMode("Quickplay lobby", startMode));
                    }, cancelTag).Then(ol =>
                    {
                        if (cancelTag.Canceled)
                        {
                            Debug.Log("Quickplay search aborted, leaving lobby");
                            CloseLobby(ol);
                            throw new System.OperationCanceledException("Canceled");
                        }
                        lobby = ol;
                        onlineLobby = ol;
                        // pendingMatch is captured so the catch can cancel a match still waiting
                        // for its value.
                        return JoinOrCreate(lobby, out pendingMatch);
                    }).Then(match =>
                    {
                        if (cancelTag.Canceled)
                        {
                            Debug.Log("Quickplay search aborted, leaving lobby before match creation");
                            CloseLobby(lobby);
                            // Cleared so the catch does not close this lobby a second time.
                            onlineLobby = null;
                            throw new System.OperationCanceledException("Canceled");
                        }

                        StartQuickMatch(sys, lobby, match);
                    });
                })
                .Catch(err =>
                {
                    sys.ToggleLoadingIcon(false);
                    cancelTag.Cancel();

                    if (DeferOrHandleError(sys, err, client))
                    {
                        if (pendingMatch != null && pendingMatch.Value == null)
                            pendingMatch.Cancel();

                        if (onlineLobby != null)
                            CloseLobby(onlineLobby);

                        sys.RequestSwitchScreen("onlinemenu", null, true, false);
                    }
                });
        }

        /// <summary>
        /// Loads rankings, then searches with a clone tagged "comp" that carries the ranking rules
        /// and info. QuickCompetitive clones again and adds "quick". The last selected option is
        /// recorded at once, before rankings arrive.
        /// </summary>
        void Competitive(object state)
        {
            GameVOSystem.Instance.EventsHandler.CompetitivePlay();
            var data = (OnlineData)state;
            data.GetRankings().Then(rankings =>
            {
                var searcher = currData.lobbySearcher.Clone();
                searcher.AddExclusiveId("comp");
                searcher.SetCustomRules(rankings.SystemData.rules);
                searcher.SetRankingInfo(rankings);

                QuickCompetitive(rankings, currSys, searcher, _searchStr);
            });
            currSys.sharedState.LastSelectedOnlineMenuOption = MenuSharedState.OnlineMenuOption.Competitive;
        }

        /// <summary>
        /// Ranking search from the player's score (cast to int) and match count. An invite peek is
        /// active on the wait screen, and its callback cancels the search. The peek is removed on
        /// success or error.
        /// </summary>
        static void QuickCompetitive(OnlineRankingSystem.IRankingInfo ranks, MenuSystem sys, OnlineLobbySearcher searcher, string searchStr)
        {
            sys.ToggleLoadingIcon(true);
            searcher = searcher.Clone();
            searcher.AddExclusiveId("quick");

            var client = GetData(sys.sharedState)?.client;
            var cancelTag = new CancelTag();
            InvitesDelegateListener.Tag invitesTag = null;

            OnlineWaitScreen.Wait(sys, Localization.GetText(searchStr), null, ws =>
            {
                sys.ToggleLoadingIcon(false);
                invitesTag = InvitesDelegateListener.ActivatePeek(ws.gameObject, null, () => cancelTag.Cancel());
                return OnlineCompScreen.RankingSearch((int)ranks.OwnScore, ranks.MatchCount, searcher, cancelTag)
                .Then(match =>
                {
                    if (invitesTag != null)
                        invitesTag.Clear();
                    StartQuickMatch(sys, match.Lobby, match);
                });
            }).Catch(err =>
            {
                sys.ToggleLoadingIcon(false);
                if (invitesTag != null)
                    invitesTag.Clear();
                if (cancelTag != null)
                    cancelTag.Cancel();

                // A timeout is turned into a UserException, so the popup shows the
                // "online_lobbies_create_game_error" text.
                if (err is TimeoutException)
                    err = new UserException(err.Message, "online_lobbies_create_game_error");

                // Returns to "onlinemenu" only when the error is handled here, not when deferred.
                if (DeferOrHandleError(sys, err, client))
                    sys.RequestSwitchScreen("onlinemenu", null, true, false);
            });
        }

        void QuickPlay(object state)
        {
            GameVOSystem.Instance.EventsHandler.QuickPlay();
            var data = (OnlineData)state;
            StartQuickPlay(currSys, data.lobbySearcher, _searchStr);
            currSys.sharedState.LastSelectedOnlineMenuOption = MenuSharedState.OnlineMenuOption.Quickplay;
        }

        void Lobbies(object state)
        {
            GameVOSystem.Instance.EventsHandler.OnlineLobbies();
            // Uses the menu's searcher directly, not a clone.
            OnlineLobbiesContent.ShowLobbies(currSys, currData.lobbySearcher);
            currSys.sharedState.LastSelectedOnlineMenuOption = MenuSharedState.OnlineMenuOption.Lobby;
        }

        void Profile(object state)
        {
            currSys.RequestSwitchScreen("onlineoptions", null, true, false);
        }

        /// <summary>
        /// Enabling clears the exclusive id. Disabling restricts searches to lobbies tagged with
        /// this platform's name.
        /// </summary>
        void SetCrossplay(bool enable)
        {
            if (enable)
                currData.lobbySearcher.ClearExclusiveId();
            else
                currData.lobbySearcher.SetExclusiveId(SlapNet.GetPlatform().PlatformName);
        }

        bool lockedCrossPlay = false;
        /// <summary>
        /// Toggle callback: RestrictPlatform stores the inverse of the toggle and is flushed in
        /// MenuClose.
        /// </summary>
        void CrossplayChange(bool enable)
        {
            if (lockedCrossPlay)
                return;
            crossplayChange = true;
            options.RestrictPlatform = !enable;
            SetCrossplay(enable);
        }

        /// <summary>
        /// Opens the region picker with the current region and sends the choice to SetNewRegion;
        /// picker errors get a popup. A null or empty region list only logs a warning.
        /// </summary>
        void SetRegion(object state)
        {
            var sys = currSys;
            SlapNet.GetNetwork().GetAvailableRegions()
                .Then(regs =>
                {
                    if (regs != null && regs.Length > 0)
                    {
                        RegionData currRegion;
                        currData.client.CurrentRegion(out currRegion);
                        OnlineRegionsContent.Show(sys, regs, currRegion).Then(SetNewRegion, err => HandleOnlineError(sys, err));
                        return;
                    }

                    Debug.LogWarning("No regions available");
                });
        }

        /// <summary>
        /// Choosing the region already preferred does nothing; a different token is saved, flushed
        /// and followed by a reconnect.
        /// </summary>
        void SetNewRegion(RegionData region)
        {
            if (region.token != options.PreferredRegion.token)
            {
                options.PreferredRegion = region;
                OptionsSystem.Instance.Flush();
                Reconnect(currData, currSys);
            }
        }
            

        /// <summary>
        /// Tears down the connection and clears DataKey, so the requested "onlinemenu" takes
        /// MenuOpen's connect path with the new region.
        /// </summary>
        static void Reconnect(OnlineData currData, MenuSystem currSys)
        {
            currData.Clear();
            currSys.sharedState.ClearData(DataKey);
            currSys.RequestSwitchScreen("onlinemenu", null, true, false);
        }

        /// <summary>
        /// Unregisters the crossplay callback and writes options only if the toggle was changed.
        /// </summary>
        public override void MenuClose()
        {
            if (crossplayTag != null)
                crossplayTag.Clear();

            if (crossplayChange)
            {
                OptionsSystem.Instance.Flush();
            }
        }

        /// <summary>
        /// A lobby whose "version" data contains "comp" is built with the ranking rules and
        /// registered with the rankings, so it waits for them. Any other lobby is wrapped at once.
        /// </summary>
        static Job<OnlineLobby> GetOnlineLobby(IClient client, OnlineConnections conns, OnlineBlockList blocks, OnlineData data, ILobby lobby)
        {
            var version = lobby.GetLobbyData("version");
            if (version.Contains("comp"))
            {
                return data.GetRankings().Then(rankings =>
                {
                    var ol = new OnlineLobby(client, lobby, conns, blocks, rankings.SystemData.rules);
                    ol.RankingInfo = rankings;
                    rankings.RegisterLobby(ol);
                    return ol;
                });
            } else
            {
                return Job.Resolved(new OnlineLobby(client, lobby, conns, blocks));
            }
        }

        /// <summary>
        /// Joins after any pending close, wraps the lobby and shows the lobby screen. The returned
        /// job resolves with that screen's OnlineLobbyContent once shown. On failure a lobby
        /// already joined is left. The menu goes back only if the error was handled, and the job is
        /// always rejected.
        /// </summary>
        public Job<OnlineLobbyContent> JoinLobby(ILobbyId lobby)
        {
            currSys.ToggleLoadingIcon(true);
            var client = currData.client;
            var tag = new JobTag<OnlineLobbyContent>();
            var sys = currSys;
            var conns = currData.onlineConns;
            var blocks = currData.localBlocklist;
            ILobby lobbyObj = null;

            OnlineWaitScreen.Wait(sys, Localization.GetText(_joinStr), string.Empty, () =>
            {
                sys.ToggleLoadingIcon(false);

                return WaitForLobbyClose().Then(() => client.JoinLobby(lobby, new LobbyJoinParams()))
                .Then(l =>
                {
                    lobbyObj = l;
                    return GetOnlineLobby(client, conns, blocks, currData, l)
                    .Then(ol =>
                    {
                        OnlineLobbyContent.Show(sys, new OnlineLobbyContent.Data(ol), false, (ms) =>
                        {
                            var c = ms.GetComponentInChildren<OnlineLobbyContent>();
                            tag.Resolve(c);
                        });
                    });
                });
            }).Catch(err =>
           {
               sys.ToggleLoadingIcon(false);
               if (lobbyObj != null)
                   lobbyObj.Leave();
               if (DeferOrHandleError(sys, err, client))
               {
                   sys.RequestBack();
               }
               tag.Reject(err);
           });
            return tag.Job;
        }

        /// <summary>
        /// Cancellations are only logged. UserException shows its UserMessage when non-blank.
        /// MatchException and GameException show keys built from the lowercased enum name after
        /// "online_joinerror_" or "game_error_". ConnectionException recurses into an inner
        /// UserException, otherwise shows "online_error_connection". Anything else shows
        /// "game_error_none".
        /// </summary>
        public static void HandleOnlineError(MenuSystem sys, Exception error)
        {
            if (!(error is OperationCanceledException) && !(error is SystemCancelException))
            {
                Debug.LogException(error);
                if (error is UserException userErr)
                {
                    if (!string.IsNullOrWhiteSpace(userErr.UserMessage))
                    {
                        ErrorPopup.DisplayError(sys, userErr.UserMessage);
                    }
                    return;
                }
                else if (error is OnlineLobby.MatchException matchErr)
                {
                    ErrorPopup.DisplayError(sys, "online_joinerror_" + matchErr.Error.ToString().ToLowerInvariant());
                    return;
                }
                else if (error is GameException gameErr)
                {
                    ErrorPopup.DisplayError(sys, "game_error_" + gameErr.Error.ToString().ToLowerInvariant());
                    return;
                }
                else if (error is ConnectionException connErr)
                {
                    if (connErr.InnerException is UserException)
                    {
                        HandleOnlineError(sys, (UserException)connErr.InnerException);
                        return;
                    }

                    ErrorPopup.DisplayError(sys, "online_error_connection");
                    return;
                }

                ErrorPopup.DisplayError(sys, "game_error_none");
                return;
            }

            if (error is OperationCanceledException)
                Debug.Log("User cancel");
            else
                Debug.Log("Cancel: " + error.Message);
        }

        /// <summary>
        /// SystemCancelException and ConnectionException always defer. Other errors are handled
        /// when the client is null or connected, and deferred when it is disconnected. E.g. a
        /// UserException with a connected client returns true.
        /// </summary>
        public static bool ShouldHandleError(MenuSystem sys, Exception error, IClient client)
        {
            if (error is SystemCancelException)
            {
                Debug.Log("System cancel, defer error handling: " + error.Message);
                return false;
            }
            if ((!(error is ConnectionException)) && (client == null || client.ConnectionStatus == ConnectionStatus.Connected))
            {
                return true;
            }
                
            Debug.Log("Client disconnected, defer error handling");
            return false;
        }

        /// <summary>
        /// True means a popup path ran and the caller should navigate; false means the error was
        /// deferred and the caller leaves the screen alone.
        /// </summary>
        public static bool DeferOrHandleError(MenuSystem sys, Exception error, IClient client)
        {
            if (ShouldHandleError(sys, error, client))
            {
                HandleOnlineError(sys, error);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The returned job resolves when MenuOpen reaches the connected branch, or is rejected if
        /// the connect fails. A wanted region differing from the connected region forces a
        /// reconnect. If no current region is reported, the existing connection is kept.
        /// </summary>
        public static Job<OnlineMenuContent> OpenOnlineMenu(MenuSystem menusys, string wantedRegion = null)
        {
            var jtag = new JobTag<OnlineMenuContent>();

            menusys.sharedState.StoreData(PrivDataKey, new PrivateData(jtag, wantedRegion));

            if (!string.IsNullOrWhiteSpace(wantedRegion))
            {
                var dat = GetData(menusys.sharedState);
                if (dat != null)
                {
                    RegionData dataReg;
                    if (dat.client.CurrentRegion(out dataReg) && dataReg.token != wantedRegion)
                    {
                        Reconnect(dat, menusys);
                        return jtag.Job;
                    }
                }
            }

            menusys.RequestSwitchScreen("onlinemenu", null, true, false);
            return jtag.Job;
        }

        /// <summary>
        /// True when the lobby list was the last option chosen from this menu.
        /// </summary>
        public static bool ShouldReturnToOnlineLobby()
        {
            return MenuSystem.CurrentSystem.sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.Lobby;
        }
    }
}
