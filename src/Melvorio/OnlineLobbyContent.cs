/*
 * Runs the online lobby menu screen. It reads the lobby that Show stored in the menu shared state,
 * builds player and match button lists from it, and keeps those lists current through lobby events
 * that are registered on open and removed on close. The create, join and spectate buttons each
 * wait on a job and then hand the match to LockMatchFlow. LockMatchFlow loops character and stage
 * select in a coroutine before locking the match, and on errors the flow asks for the lobby screen
 * again. The static flags gLastDontClearQuickPlay and gAcceptMatchOnce carry one-shot decisions
 * from Show and OnPressedCustom into the next SetupOnlineDataStuff. ClearData removes the stored
 * lobby and closes it.
 */
using Quatevik.Async;
using SlapNetwork;
using SlapNetwork.Impl;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Melvorio
{
    public class OnlineLobbyContent : MenuUpdatable
    {
        /// <summary>
        /// Wraps the lobby kept in the shared state under DataKey. Show stores it there, and
        /// SetupOnlineDataStuff reads it back into CurrData when the screen opens.
        /// </summary>
        public class Data
        {
            public OnlineLobby lobby;

            public Data(OnlineLobby lobby)
            {
                this.lobby = lobby;
            }
        }

        /// <summary>
        /// Pairs a lobby with one of its matches. SelectCharacter stores it under MatchDataKey just
        /// before character select opens.
        /// </summary>
        public class MatchData : Data
        {
            public OnlineLobby.Match match;

            public MatchData(OnlineLobby lobby, OnlineLobby.Match match) : base(lobby)
            {
                this.match = match;
            }
        }

        /// <summary>
        /// Handed to CharacterSelectScreen as its event sink. It holds only the local user, and it
        /// writes each slot's chosen character into that user's player setup while the screen is
        /// still open.
        /// </summary>
        private class SlotStateSyncer : CharacterSelectScreen.IEvents
        {
            private OnlineLobby.User user;

            public SlotStateSyncer(OnlineLobby.User user)
            {
                this.user = user;
            }

            public void SlotUpdated(int idx, SetUpGame.PlayerSetup setup, SetUpGame.Character character)
            {
                // This is to ensure lobby data is behind the screen in case something unexpected happens (particularly, a quit on other player side)
                OnlineLobby.PlayerSetup ls = user.GetPlayerSetup(idx);
                // Writes only when the stored character differs, so repeated events for the same
                // choice do not call SetPlayerSetup again. The index is stored as a byte.
                if (ls.character.character != character.charIdx)
                {
                    ls.character.character = (byte)character.charIdx;
                    user.SetPlayerSetup(idx, ls);
                }
            }
        }

        /// <summary>
        /// Keys into MenuSharedState. DataKey holds the Data for the lobby being shown, and
        /// MatchDataKey holds the MatchData written before character select.
        /// </summary>
        public const string DataKey = "online_lobbydata";
        public const string MatchDataKey = "online_lobbymatchdata";
        [HideInInspector]
        public Data CurrData;
        [HideInInspector]
        public List<MatchButton> MatchButtonsList = new List<MatchButton>();
        [SerializeField] private MenuScreen menuScreen;
        [SerializeField] private MenuActionFunc onPressedNo;
        [SerializeField] private MenuActionFunc onPressedDefault;
        [SerializeField] private MenuActionFunc onPressedLobbyOptions;
        [SerializeField] private MenuActionFunc onPressedCustom;
        [SerializeField] private MenuActionFunc onPressedInvite;
        [SerializeField] private MenuTextContent lobbyTitle;
        [SerializeField] private MenuTextContent lobbyID;
        [SerializeField] private OnlineRankingList rankingList;

        [SerializeField] private TextMeshProUGUI playersCounter;
        [SerializeField] private TextMeshProUGUI matchesCounter;

        [SerializeField] private PlayerButton playerButtonPrefab;
        [SerializeField] private MatchButton matchButtonPrefab;
        [SerializeField] private Transform playerButtonsParent;
        [SerializeField] private Transform matchButtonsParent;
        [SerializeField] private NewMatchButton newMatchButton;
        [SerializeField] private GameObject noMatchesLabel;
        [SerializeField] private MenuScrollView playersMenuScrollView;
        [SerializeField] private MenuScrollView matchesMenuScrollView;

        [SerializeField] private GameObject lobbyOptionsNavigationButton;

        /// <summary>
        /// Cap on listed matches. Once the match button count reaches it, the new-match button is
        /// hidden. It is also the denominator of the matches counter.
        /// </summary>
        [SerializeField] private int maxMatches;

        /// <summary>
        /// Localization keys passed as the text of the wait screens for joining an existing match
        /// and for creating or spectating one.
        /// </summary>
        [SerializeField] private string joinMatchStr = "online_lobbies_joining_lobby";
        [SerializeField] private string waitStr = "online_waiting";

        private MenuSystem currSys;
        /// <summary>
        /// These three lists are reused. GetUserList and GetMatchList clear and refill them, so a
        /// list returned earlier is overwritten by the next call.
        /// </summary>
        private List<PlayerButton> playerButtonsList = new List<PlayerButton>();
        private List<OnlineLobby.Match> matchList = new List<OnlineLobby.Match>();
        private List<OnlineLobby.User> userList = new List<OnlineLobby.User>();
        private MenuSharedState sharedState;
        private InvitesDelegateListener.Tag invitesTag;

        public MenuInputFlow GeneralMenuInputFlow;

        /// <summary>
        /// Stores the data and switches to the lobby screen. If a different lobby was already
        /// stored, that lobby is closed first, so only one lobby is kept. If the local user already
        /// has a match, gAcceptMatchOnce is set so the next open does not cancel it. Null data
        /// still switches screens, and any earlier stored Data stays in place.
        /// </summary>
        public static void Show(MenuSystem sys, Data data, bool dontClearQuickplay = false, System.Action<MenuScreen> onShow = null)
        {
            // One-shot flag for the next SetupOnlineDataStuff. When true,
            // sharedState.inOnlineQuickPlay keeps its value instead of being reset to false.
            gLastDontClearQuickPlay = dontClearQuickplay;
            if (data != null)
            {
                Data prev = sys.sharedState.GetData<Data>(DataKey);
                if (prev != null && prev.lobby != data.lobby)
                {
                    Debug.LogWarning("Overwriting old LobbyContentData");
                    OnlineMenuContent.CloseLobby(prev.lobby);
                }
                if (data.lobby.LocalUser.Match != null)
                {
                    gAcceptMatchOnce = true;
                }
                sys.sharedState.StoreData(DataKey, data);
            }
            else
            {
                Debug.LogWarning("Attempt to open lobby content with null data");
            }
            sys.RequestSwitchScreen("onlinelobbieslobby", onShow);
        }

        /// <summary>
        /// Reopens the screen without touching the stored Data. The error paths use it to come back
        /// after a wait screen has replaced the lobby.
        /// </summary>
        public static void Show(MenuSystem sys)
        {
            sys.RequestSwitchScreen("onlinelobbieslobby");
        }

        #region MenuUpdatable
        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            this.currSys = sys;
            this.sharedState = sharedState;

            // An invite received while this screen is open clears the stored lobby data, which
            // closes that lobby, before joining the invite.
            invitesTag = InvitesDelegateListener.Activate(gameObject, null,
                new System.Action<MainInvitesListener.Invite>((invite) =>
                {
                    Debug.Log("OnlineLobbyContent got invite; clear lobby data");
                    ClearData(this.sharedState);
                    invite.Join();
                }));

            // The order matters. SetupOnlineDataStuff fills CurrData, which the later steps read.
            // SetupActions assigns the lobby-options function, so the competitive and non-owner
            // checks must run after it to clear that function again.
            SetDefaultNoAction();
            SetCurrentMenuInputFlow(GeneralMenuInputFlow);
            SetupOnlineDataStuff();
            SetupActions();
            SetupCompetitiveSettings();

            currSys.CheckMenuBackground();

            // Players who do not own the lobby cannot change its options: the function is cleared
            // and the navigation button is hidden.
            if (CurrData != null)
            {
                if (!CurrData.lobby.IsOwner)
                {
                    onPressedLobbyOptions.Func = null;
                    lobbyOptionsNavigationButton.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Competitive lobbies hide lobby options and the custom-match button, which leaves only
        /// matches created with the lobby's own rules.
        /// </summary>
        private void SetupCompetitiveSettings()
        {
            if (CurrData != null)
            {
                if (CurrData.lobby.IsCompetitive)
                {
                    onPressedLobbyOptions.Func = null;
                    lobbyOptionsNavigationButton.SetActive(false);
                    newMatchButton.CustomButton.SetActive(false);
                }
            }
        }

        private void SetupActions()
        {
            onPressedDefault.Func = (a) => { OnPressedDefault(); };
            onPressedLobbyOptions.Func = (a) => { OnPressedLobbyOptions(); };
            onPressedCustom.Func = (a) => { OnPressedCustom(); };

            // The invite action is assigned only when the platform reports invite support.
            // Otherwise onPressedInvite.Func is left as it was.
            IInvites invites = SlapNet.GetInvites();
            if (invites != null && invites.InvitesSupported)
            {
                onPressedInvite.Func = (a) => { OnPressedInvite(); };
            }
        }

        /// <summary>
        /// Removes the input flow currently found in menuScreen.update, then adds the given one if
        /// Unity's truth test on it passes. Passing null only removes the current flow.
        /// </summary>
        public void SetCurrentMenuInputFlow(MenuInputFlow menuInputFlow)
        {
            menuScreen.update.Remove(GetCurrentMenuInputFlow());
            if (menuInputFlow)
            {
                menuScreen.update.Add(menuInputFlow as MenuUpdatable);
            }
        }

        private MenuInputFlow GetCurrentMenuInputFlow()
        {
            MenuInputFlow menuInputFlow = null;
            // Matches the exact type only, so a subclass of MenuInputFlow is not found. If there
            // are several matches, the last one wins.
            foreach (MenuUpdatable u in menuScreen.update)
            {
                // Dirty but is there a better way to fint the type using reflection?
                if (u.GetType() == typeof(MenuInputFlow))
                {
                    menuInputFlow = (MenuInputFlow)u;
                }
            }
            return menuInputFlow;
        }

        public void SetDefaultNoAction()
        {
            // The default back action opens a quit confirmation instead of leaving the screen at
            // once.
            SetNoAction((a) => { QuitMenu(); });
        }

        public void SetNoAction(System.Action<object> action)
        {
            onPressedNo.Func = action;
        }

        private System.Action QuitMenu()
        {
            // The callback passed to the popup runs Cancel, which closes the lobby and goes back.
            currSys.PopupAndFetch<ConfirmationPopUp>("confirmationpopup")
                .Then((popup) =>
                {
                    popup.Initialize(Localization.menu_quit, Localization.menu_popup_quit, Localization.menu_cancel, Localization.menu_confirm, (a) => { Cancel(); });
                });
            return null;
        }

        private void Cancel()
        {
            // The stored lobby is cleared, and through that closed, before going back, so the
            // previous screen does not find it.
            ClearData(currSys.sharedState);
            currSys.RequestBack();
        }

        private static bool gLastDontClearQuickPlay = false;
        /// <summary>
        /// Also rerun after the lobby options screen closes. Each call registers the lobby events
        /// again, so every call must follow an UnregEvents or be the first after MenuOpen.
        /// </summary>
        private void SetupOnlineDataStuff()
        {
            if (gLastDontClearQuickPlay)
            {
                gLastDontClearQuickPlay = false;
            }
            else
            {
                currSys.sharedState.inOnlineQuickPlay = false;
            }

            var myData = sharedState.GetData(DataKey) as Data;

            // With no stored lobby, this logs and returns early, so CurrData keeps its previous
            // value and no events are registered.
            if (myData == null || myData.lobby == null)
            {
                Debug.LogError("No lobby data, this screen should not be opened in this state");
                return;
            }

            OnlineLobby.Match userMatch = myData.lobby.LocalUser.Match;
            // A match the local user holds and is not leaving gets cancelled, unless Show or
            // OnPressedCustom set gAcceptMatchOnce. The flag is reset right after, so it covers
            // only one open.
            if (userMatch != null && !myData.lobby.LocalUser.IsLeavingMatch(userMatch) && !gAcceptMatchOnce)
            {
                Debug.LogError("Unexpectedly entered lobby screen with active match " + userMatch.MatchId + ", cancelling to prevent further errors");
                userMatch.Cancel();
            }
            gAcceptMatchOnce = false;

            CurrData = myData;

            // Adds the handlers that keep the lists in sync. Because a C# event calls a handler
            // once for each time it was added, a second RegEvents without UnregEvents would
            // rebuild every list twice.
            RegEvents(CurrData.lobby);
            RebuildUserList(myData.lobby.LocalUser);
            RebuildMatchList();
            UpdateRules();
            UpdateInfo();
            if (myData.lobby.IsCompetitive)
            {
                SetupCompetitive(myData.lobby);
            }

            // Private Lobby
            if (string.IsNullOrEmpty(myData.lobby.LobbySettings.pass))
            {
                lobbyID.gameObject.SetActive(false);
            }
            else
            {
                lobbyID.gameObject.SetActive(true);
                lobbyID.SetString(string.Format("{0}: {1}", Localization.online_lobby_id, myData.lobby.LobbySettings.pass));
            }
        }

        /// <summary>
        /// rankingList is optional. The score-update subscription here is undone by
        /// CleanupCompetitive in MenuClose and in the lobby-options callback.
        /// </summary>
        private void SetupCompetitive(OnlineLobby lobby)
        {
            if (rankingList != null)
            {
                rankingList.Apply(lobby.RankingInfo);
            }

            lobby.RankingInfo.OnScoreUpdate += CompUpdate;
        }

        private void CleanupCompetitive(OnlineLobby lobby)
        {
            lobby.RankingInfo.OnScoreUpdate -= CompUpdate;
        }

        private void CompUpdate()
        {
            // A score change rebuilds the whole player list. The null argument is not read by
            // RebuildUserList.
            RebuildUserList(null);
        }

        /// <summary>
        /// Undoes MenuOpen's subscriptions but leaves the stored Data in place, so Show(sys) can
        /// reopen the screen on the same lobby.
        /// </summary>
        public override void MenuClose()
        {
            if (invitesTag != null) invitesTag.Clear();
            if (CurrData != null)
            {
                UnregEvents(CurrData.lobby);
                if (CurrData.lobby.IsCompetitive)
                {
                    CleanupCompetitive(CurrData.lobby);
                }
            }
        }
        #endregion

        /// <summary>
        /// Removes the key before closing the lobby. When nothing is stored, nothing happens.
        /// </summary>
        public static void ClearData(MenuSharedState state)
        {
            var current = state.GetData<Data>(DataKey);
            if (current != null)
            {
                state.ClearData(DataKey);
                OnlineMenuContent.CloseLobby(current.lobby);
            }
        }

        #region Invites
        public void OnPressedInvite()
        {
            Debug.Log("Activate invites");
            // The null-conditional turns missing online data into a null client. The token then
            // stays null, and the invite menu opens without a region token.
            var client = OnlineMenuContent.GetData(currSys.sharedState)?.client;
            string token = null;
            RegionData rd;
            if(client != null && client.CurrentRegion(out rd))
            {
                token = rd.token;
            }
            SlapNet.GetInvites().ActivateInviteMenu(CurrData.lobby.LocalUser.Id, CurrData.lobby.BaseLobby, token);
        }
        #endregion

        public void OnPressedPlayerProfile(PlayerButton playerButton)
        {
            Debug.Log("Pressed Player Profile");
            OnlineManagePlayer.RequestPlatformID(playerButton.User);
        }


        #region Lobby Strip
        /// <summary>
        /// One-shot permission for SetupOnlineDataStuff to keep the local user's existing match. It
        /// is set by Show and OnPressedCustom, and cleared on each setup.
        /// </summary>
        private static bool gAcceptMatchOnce = false;
        private void OnPressedDefault()
        {
            // The default button creates a match with the lobby's current rules, with no options
            // screen.
            CreateMatch(currSys, CurrData.lobby, CurrData.lobby.Rules, waitStr);
        }

        private void OnPressedLobbyOptions()
        {
            OnlineLobby lobby = CurrData.lobby;
            OnlineLobby.MatchRules currRules = lobby.Rules;
            // The lobby canvas is hidden while the settings screen is shown over it, and enabled
            // again when that job completes.
            menuScreen.MainCanvas.enabled = false;
            OnlineCreateGameContent.ShowAsSettings(currSys, currRules, lobby)
                .Then((res) =>
                {
                    menuScreen.MainCanvas.enabled = true;
                    // New rules are pushed only when the settings screen reports a change. The
                    // lobby then re-raises its own rules event, which UpdateRules handles.
                    if(res.changed)
                    {
                        lobby.SetRules(res.rules);
                    }
                    // Unregistering first is needed because SetupOnlineDataStuff registers the
                    // same handlers and the competitive score handler again.
                    UnregEvents(lobby);
                    if (lobby.IsCompetitive)
                    {
                        CleanupCompetitive(lobby);
                    }
                    SetupOnlineDataStuff();
                });
        }

        private void OnPressedCustom()
        {
            // Sometimes currSys is null when the callback gets called. I'm not entirely sure why that happens.
            // I guess it might have something to do with popups maybe? Anyway let's just hold a reference to it
            MenuSystem sys = currSys;
            string ws = waitStr;
            Data data = CurrData;
            // Set before the options screen opens, so the next lobby setup does not cancel the
            // match this flow is about to create.
            gAcceptMatchOnce = true;
            OnlineCreateGameContent.Show(currSys, CurrData.lobby.Rules)
                .Then((res) =>
                {
                    // Uses the captured sys, data and ws rather than the fields, so the callback
                    // does not depend on the component's state at the time it completes.
                    CreateMatch(sys, data.lobby, res.rules, ws);
                })
                .Catch((err) =>
                {
                    OnlineMenuContent.HandleOnlineError(sys, err);
                    Show(sys); // OnlineCreateGameOptions replaces the lobby screen, bring it back
                });
        }

        /// <summary>
        /// Builds a match request from the given rules and shows the wait screen. When a match
        /// arrives it runs LockMatchFlow. It is static so the callbacks do not depend on this
        /// instance.
        /// </summary>
        private static void CreateMatch(MenuSystem sys, OnlineLobby lobby, OnlineLobby.MatchRules currRules, string waitStr)
        {
            OnlineLobby.MatchRequestBuilder builder = OnlineLobby.MatchRequestBuilder.StartNew(currRules);
            OnlineLobby.MatchRequestParams request = new OnlineLobby.MatchRequestParams(builder);

            // Immediately wait for response
            OnlineWaitMatchScreen.WaitForMatch(sys, lobby, waitStr, request)
                .Then((m) =>
                {
                    LockMatchFlow(sys, lobby, m);
                })
                .Catch((err) =>
                {
                    OnlineMenuContent.HandleOnlineError(sys, err);
                    Show(sys); // WaitScreen replaced lobby screen
                });
        }
        #endregion

        private List<OnlineLobby.User> GetUserList()
        {
            // Refills the shared userList. Callers get the same instance every time.
            userList.Clear();
            CurrData.lobby.GetCurrentUsers(userList);
            return userList;
        }

        private List<OnlineLobby.Match> GetMatchList()
        {
            matchList.Clear();
            CurrData.lobby.GetActiveMatches(matchList);
            return matchList;
        }

        /// <summary>
        /// Fills users with the match's users as a side effect. It returns true only if every
        /// non-local user has an active connection with a resolved ping, so a match with only local
        /// users, or with no users, returns true.
        /// </summary>
        private static bool HasConnections(OnlineLobby.Match match, List<OnlineLobby.User> users)
        {
            users.Clear();
            match.GetUsers(users);
            foreach(var user in users)
            {
                if(!user.IsLocal)
                {
                    if(user.Connection == null || !user.Connection.Active || !user.Connection.ResolvedPing)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Ten checks, one second apart, so a match waits about ten seconds for connections before
        /// being rejected.
        /// </summary>
        const int MATCH_WAIT_RETRIES = 10;
        /// <summary>
        /// Waits before each check. For example, if the last peer's ping resolves at 2.5 seconds,
        /// the third check at about 3 seconds resolves the tag. If none pass by the tenth, the tag
        /// is rejected with a Connections error.
        /// </summary>
        private static IEnumerator WaitForConnections(OnlineLobby.Match match, List<OnlineLobby.User> users, JobTag<OnlineLobby.Match> tag)
        {
            Debug.Log("Waiting for connections to all users in match " + match.MatchId);
            WaitForSeconds wait = new WaitForSeconds(1);
            for(int i = MATCH_WAIT_RETRIES; i > 0; --i)
            {
                yield return wait;
                if (HasConnections(match, users))
                {
                    tag.Resolve(match);
                    yield break;
                }
            }
            tag.Reject(new OnlineLobby.MatchException(OnlineLobby.JoinErrorMode.Connections));
        }

        /// <summary>
        /// Resolves at once when every peer is already connected. Otherwise it starts the polling
        /// coroutine on the message pump and reuses the list that HasConnections just filled.
        /// </summary>
        public static Job<OnlineLobby.Match> EnsureConnections(OnlineLobby.Match match)
        {
            List<OnlineLobby.User> users = new List<OnlineLobby.User>();
            if(!HasConnections(match, users))
            {
                return SlapNetMessagePump.RunCoroutineJob<OnlineLobby.Match>(
                    (tag) => WaitForConnections(match, users, tag));
            }
            return Job.Resolved(match);
        }

        public void OnPressedJoin(OnlineLobby.Match match)
        {
            // A closed match or one with a RealMatch has already started, and NumUsers equal to
            // Rules.players means the match is full. Any of these stops the join.
            if(match.IsClosed || match.RealMatch != null || match.NumUsers == match.Rules.players)
            {
                // I was afraid that disabled buttons in Unity might still receive clicks, but playing around with this menu it doesn't work.
                // Still, if by some miracle we receive otherwise, do a sanity check and rebuild the lists to attempt to sync client
                Debug.Log("Button should be disabled. Rebuild match list");
                RebuildMatchList();
            }
            else
            {
                // Unlike CreateMatch, the request is built from the lobby's own builder and pinned
                // to this match's id.
                OnlineLobby.MatchRequestParams request = new OnlineLobby.MatchRequestParams(CurrData.lobby.MakeRequestBuilder().SpecificMatch(match.MatchId));

                // Immediately wait for response
                OnlineWaitMatchScreen.WaitForMatch(currSys, CurrData.lobby, joinMatchStr, request)
                    .Then((m) =>
                    {
                        LockMatchFlow(currSys, CurrData.lobby, m);
                    }).Catch((err) =>
                    {
                        OnlineMenuContent.HandleOnlineError(currSys, err);
                        Show(currSys); // WaitScreen replaced lobby screen
                    });
            }
        }

        /// <summary>
        /// Resolves with the first match opened whose BaseMatchId equals the given match's id. It
        /// rejects with NotJoinable if none opens within four seconds of the original closing. Both
        /// outcomes pass through clear, which removes the two lobby handlers.
        /// </summary>
        private static Job<OnlineLobby.Match> WaitForRematch(OnlineLobby.Match match, OnlineLobby lobby)
        {
            // Declared outside the executor so the trailing Then, in both its success and error
            // branches, can reach handlers that are created inside the executor.
            System.Action clear = null;
            return new Job<OnlineLobby.Match>((resolve, reject) =>
            {
                System.Action<OnlineLobby.Match> onClose = null;
                System.Action<OnlineLobby.Match> onOpen = null;
                bool gotIt = false;
                bool gotClose = false;
                clear = () =>
                {
                    Debug.Log("Lobby rematch events cleared");
                    lobby.OnMatchClosed -= onClose;
                    lobby.OnMatchOpened -= onOpen;
                };

                onClose = (OnlineLobby.Match m) =>
                {
                    // gotClose lets only the first close start the four-second timer, whether that
                    // close comes from the event or from the direct call below.
                    if(m == match && !gotClose)
                    {
                        gotClose = true;
                        Debug.Log("Match closed, awating rematch");
                        // For example, if the original closes at t and the rematch opens at t+3,
                        // gotIt is set and the timer does nothing. If nothing opens by t+4, the
                        // job is rejected.
                        SlapNetMessagePump.Wait(4.0f)
                            .Then(() =>
                            {
                                if(!gotIt)
                                {
                                    reject(new OnlineLobby.MatchException(OnlineLobby.JoinErrorMode.NotJoinable));
                                }
                            });
                    }
                };

                onOpen = (OnlineLobby.Match m) =>
                {
                    if (m.BaseMatchId == match.MatchId)
                    {
                        Debug.Log("Got rematch");
                        gotIt = true;
                        resolve(m);
                    }
                };

                lobby.OnMatchClosed += onClose;
                lobby.OnMatchOpened += onOpen;

                // A match that is already closed will not raise OnMatchClosed again, so the
                // handler is called directly to start the timer.
                if (match.IsClosed)
                {
                    onClose(match);
                }
            })
            .Then((m) =>
            {
                clear?.Invoke();
                return m;
            },
            (err) => { clear?.Invoke(); throw err; });
        }

        /// <summary>
        /// Looks up an already-open rematch: the first active match whose BaseMatchId is this
        /// match's id, or null.
        /// </summary>
        private static OnlineLobby.Match GetRematch(OnlineLobby.Match match, OnlineLobby lobby)
        {
            List<OnlineLobby.Match> matches = new List<OnlineLobby.Match>();
            lobby.GetActiveMatches(matches);
            foreach (var m in matches)
            {
                if(m.BaseMatchId == match.MatchId)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Works recursively. A match with a RealMatch is not spectated: the code takes an existing
        /// rematch, or waits for one, and recurses on it. Otherwise it sends a default spectate
        /// request, and if that fails it waits for a rematch and recurses.
        /// </summary>
        private static Job<OnlineLobby.Match> DoSpectateOrWait(OnlineLobby.Match match, OnlineLobby lobby, OnlineMenuContent.CancelTag srcTag)
        {
            // Checked on every recursion, so a wait that was cancelled stops at the next hop.
            if (srcTag.Canceled) return Job<OnlineLobby.Match>.Rejected(new OperationCanceledException("Rematch spectate canceled"));
            if (match.RealMatch != null)
            {
                // Don't spectate, wait for rematch
                OnlineLobby.Match result = GetRematch(match, lobby);
                if(result != null)
                {
                    // Actually this shouldn't really be possible unless some kind of incredibly shortlived match is added and then closed immediately before the user has chance to respond
                    return DoSpectateOrWait(result, lobby, srcTag);
                }
                return WaitForRematch(match, lobby)
                    .Then((m) => DoSpectateOrWait(m, lobby, srcTag));
            }

            OnlineLobby.MatchRequestParams request = OnlineLobby.DefaultSpectateRequest(match.MatchId);
            return lobby.RequestMatch(request).Job
                .Then<OnlineLobby.Match>(
                (m) => Job.Resolved(m),
                (err) =>
                {
                    return WaitForRematch(match, lobby)
                        .Then((m) => DoSpectateOrWait(m, lobby, srcTag));
                });
        }

        /// <summary>
        /// Runs DoSpectateOrWait behind a wait screen and relays the outcome through tag. If the
        /// wait screen fails or is cancelled, srcTag is cancelled so the recursion stops, and the
        /// error goes to tag.
        /// </summary>
        public static Job<OnlineLobby.Match> SpectateOrWait(MenuSystem sys, OnlineLobby.Match match, OnlineLobby lobby, string waitStr)
        {
            sys.ToggleLoadingIcon(true);
            JobTag<OnlineLobby.Match> tag = new JobTag<OnlineLobby.Match>();
            OnlineMenuContent.CancelTag srcTag = new OnlineMenuContent.CancelTag();
            OnlineWaitScreen.Wait(sys,
                Localization.GetText(waitStr),
                string.Empty,
                () =>
                {
                    sys.ToggleLoadingIcon(false);
                    return DoSpectateOrWait(match, lobby, srcTag).Then(
                        (m) =>
                        {
                            // A match that arrives after cancellation is cancelled here and is
                            // still passed to tag.Resolve.
                            if (srcTag.Canceled)
                            {
                                Debug.LogWarning("Cancelling rematch spectate");
                                m.Cancel();
                            }
                            tag.Resolve(m);
                        },
                        tag.Reject);
                })
                .Catch((err) =>
                {
                    sys.ToggleLoadingIcon(false);
                    srcTag.Cancel();
                    tag.Reject(err);
                });
            return tag.Job;
        }

        public void OnPressedSpectate(OnlineLobby.Match match)
        {
            // The same guard as join: closed or running matches cannot be spectated. The list is
            // rebuilt instead.
            if (match.IsClosed || match.RealMatch != null)
            {
                // I was afraid that disabled buttons in Unity might still receive clicks, but playing around with this menu it doesn't work.
                // Still, if by some miracle we receive otherwise, do a sanity check and rebuild the lists to attempt to sync client
                Debug.Log("Button should be disabled. Rebuild match list");
                RebuildMatchList();
                return;
            }
            SpectateOrWait(currSys, match, CurrData.lobby, waitStr)
                .Then((m) =>
                {
                    // An empty controller array locks the match with no local players, as a
                    // spectator.
                    OnlineWaitMatchScreen.LockMatch(currSys, CurrData.lobby, m, new GameController[0]);
                })
                .Catch((err) =>
                {
                    OnlineMenuContent.HandleOnlineError(currSys, err);
                    Show(currSys); // WaitScreen replaced lobby screen
                });
        }

        /// <summary>
        /// Stores MatchData, then runs character select. Active non-CPU slots, taken in order, fill
        /// consecutive setup indexes with character, skin and color, and their controllers are
        /// collected. For example, slots active human, inactive, active CPU, active human give
        /// setups 0 and 1 and two controllers.
        /// </summary>
        private static Job<GameController[]> SelectCharacter(MenuSystem sys, OnlineLobby lobby, OnlineLobby.Match match)
        {
            sys.sharedState.StoreData(MatchDataKey, new MatchData(lobby, match));
            return CharacterSelectScreen.SelectCharacter(sys, CharacterSelectScreen.Mode.OnlineQuickplay, new SlotStateSyncer(lobby.LocalUser))
                .Then((charRes) =>
                {
                    var localUser = lobby.LocalUser;
                    List<GameController> ctrls = new List<GameController>();
                    int netIdx = 0;
                    foreach (var result in charRes.players)
                    {
                        if (result.active && !result.cpu)
                        {
                            // Counts only human slots, so setup indexes stay packed even when
                            // other slots are skipped.
                            int userIdx = netIdx++;
                            OnlineLobby.PlayerSetup userSetup = localUser.GetPlayerSetup(userIdx);
                            userSetup.character.character = (byte)result.selCharacter.charIdx;
                            userSetup.character.skin = (byte)result.skin;
                            userSetup.character.color = (byte)result.color;
                            ctrls.Add(result.ctrl);
                            localUser.SetPlayerSetup(userIdx, userSetup);
                        }
                    }
                    return ctrls.ToArray();
                });
        }

        /// <summary>
        /// Writes the chosen stage index to each of the local user's setups, from 0 up to
        /// Setup.NumPlayers. The stages argument is null for lobbies that are not competitive.
        /// </summary>
        private static Job SelectStage(MenuSystem sys, OnlineLobby lobby, StageMetaData[] stages)
        {
            return StageSelectScreen.SelectStage(sys, true, stages)
                .Then((res) =>
                {
                    var localUser = lobby.LocalUser;
                    var mySetup = localUser.Setup;
                    for (int userIdx = 0; userIdx < mySetup.NumPlayers; ++userIdx)
                    {
                        OnlineLobby.PlayerSetup userSetup = localUser.GetPlayerSetup(userIdx);
                        userSetup.stage.stage = (byte)res.stageIdx;
                        localUser.SetPlayerSetup(userIdx, userSetup);
                    }
                });
        }

        /// <summary>
        /// Each pass checks the connection, runs character select, then runs stage select. Backing
        /// out of stage select with OperationCanceledException starts another pass from character
        /// select. Any other error rejects onDone. Success resolves it with the controllers from
        /// the latest character pass.
        /// </summary>
        private static IEnumerator SelectCharAndStage(MenuSystem sys, OnlineLobby lobby, OnlineLobby.Match match, JobTag<GameController[]> onDone, StageMetaData[] stages)
        {
            var client = lobby.Client;
            while (true)
            {
                // Checked at the start of every pass, so a disconnect is also caught when the
                // player backs out of stage select.
                if(client.ConnectionStatus != ConnectionStatus.Connected)
                {
                    onDone.Reject(new ConnectionException("Disconnect during char/stage select"));
                    yield break;
                }
                GameController[] ctrls = null;
                Exception error = null;
                // Job.Wait yields until the job finishes and routes its result or error into these
                // locals.
                yield return Job.Wait<GameController[]>(SelectCharacter(sys, lobby, match),
                    res => { ctrls = res; },
                    err => { error = err; });
                if(error != null)
                {
                    onDone.Reject(error);
                    yield break;
                }
                yield return Job.Wait(SelectStage(sys, lobby, stages),
                    err => { error = err; });
                if(error != null)
                {
                    if (error is OperationCanceledException)
                    {
                        // Backed out of stage select, return to character select
                        continue;
                    }
                    onDone.Reject(error);
                }
                else
                {
                    onDone.Resolve(ctrls);
                }
                yield break;
            }
        }

        // Static for async use cases
        public static void LockMatchFlow(MenuSystem sys, OnlineLobby lobby, OnlineLobby.Match match)
        {
            // Competitive lobbies restrict stage select to the ranking system's legal stages.
            // Other lobbies pass null.
            StageMetaData[] stages = null;
            if(lobby.IsCompetitive)
            {
                stages = lobby.RankingInfo.SystemData.legalStages;
            }
            // The client is captured up front so the error handler checks the same client the flow
            // started with.
            SlapNetwork.IClient client = lobby.Client;
            SlapNetMessagePump.RunCoroutineJob<GameController[]>((JobTag<GameController[]> tag) => SelectCharAndStage(sys, lobby, match, tag, stages))
                .Then((ctrls) =>
                {
                    OnlineWaitMatchScreen.LockMatch(sys, lobby, match, ctrls);
                }).Catch((err) =>
                {
                    // Every failure cancels the match first. If DeferOrHandleError returns true,
                    // the flow goes to the lobby or the online menu and keeps the lobby data. A
                    // SystemCancelException instead closes the lobby through ClearData.
                    match.Cancel();
                    if (OnlineMenuContent.DeferOrHandleError(sys, err, client))
                    {
                        if (OnlineMenuContent.ShouldReturnToOnlineLobby())
                        {
                            Show(sys);
                        }
                        else
                        {
                            sys.RequestSwitchScreen("onlinemenu");
                        }
                        // Might try to rejoin match, but preserve lobby
                    }
                    else if (err is SystemCancelException)
                    {
                        // Cancelled, or syscancel during char/stage select
                        Debug.Log("Clearing all lobby data");
                        ClearData(sys.sharedState);
                    }
                });
        }
        #region Events

        /// <summary>
        /// Joins and leaves rebuild the whole player list, while a user update rebuilds only that
        /// user's button. Opened or closed matches rebuild the match list, and users entering or
        /// leaving a match refresh that match's button.
        /// </summary>
        private void RegEvents(OnlineLobby lobby)
        {
            lobby.OnUserJoined += RebuildUserList;
            lobby.OnUserLeft += RebuildUserList;
            lobby.OnUserUpdate += RebuildUserData;
            lobby.OnRulesUpdated += UpdateRules;
            lobby.OnSettingsUpdated += UpdateInfo;
            lobby.OnMatchOpened += MatchListUpdate;
            lobby.OnMatchClosed += MatchListUpdate;
            lobby.OnUserGotMatch += MatchUserUpdate;
            lobby.OnUserLeftMatch += MatchUserUpdate;
        }

        /// <summary>
        /// This must mirror RegEvents exactly. A handler left out here stays attached to the lobby
        /// after the screen closes.
        /// </summary>
        private void UnregEvents(OnlineLobby lobby)
        {
            lobby.OnUserJoined -= RebuildUserList;
            lobby.OnUserLeft -= RebuildUserList;
            lobby.OnUserUpdate -= RebuildUserData;
            lobby.OnRulesUpdated -= UpdateRules;
            lobby.OnSettingsUpdated -= UpdateInfo;
            lobby.OnMatchOpened -= MatchListUpdate;
            lobby.OnMatchClosed -= MatchListUpdate;
            lobby.OnUserGotMatch -= MatchUserUpdate;
            lobby.OnUserLeftMatch -= MatchUserUpdate;
        }

        private void UpdateRules()
        {
            // Rule changes only refresh the new-match button's rules display.
            newMatchButton.UpdateRulesWindow();
        }

        private void UpdateInfo()
        {
            // A lobby without an owner logs a warning and returns, so the title and the ID line
            // keep their previous values.
            if (CurrData.lobby.LobbyOwner == null)
            {
                Debug.LogWarning("Attempting to set up a lobby with no owner");
                return;
            }
            CurrData.lobby.LobbyOwner.GetUsername()
                .Then(SlapNet.PushToUnityThread)
                .Then((name) =>
                {
                    string username = SlapNet.GetPlatform().FilterUserString(name);
                    string privateStr = "";
                    // The title is the filtered username, then " - ", then the uppercased privacy
                    // label. The title tests the pass with IsNullOrWhiteSpace and the ID line
                    // below uses IsNullOrEmpty, so a pass of only spaces shows as open in the
                    // title while the ID line is still shown.
                    if (string.IsNullOrWhiteSpace(CurrData.lobby.LobbySettings.pass))
                    {
                        privateStr = Localization.lobbies_privacy_open_alt;
                    }
                    else
                    {
                        privateStr = Localization.lobbies_privacy_closed_alt;
                    }

                    username += " - " + privateStr.ToUpper();
                    lobbyTitle.SetString(username);
                });

            // Private Lobby
            if (string.IsNullOrEmpty(CurrData.lobby.LobbySettings.pass))
            {
                lobbyID.gameObject.SetActive(false);
            }
            else
            {
                lobbyID.gameObject.SetActive(true);
                lobbyID.SetString(string.Format("{0}: {1}", Localization.online_lobby_id, CurrData.lobby.LobbySettings.pass));
            }

        }

        private void MatchListUpdate(OnlineLobby.Match match)
        {
            RebuildMatchList();
        }

        /// <summary>
        /// Rebuilds from scratch: all match buttons are destroyed, one is created per active match,
        /// and the new-match button is moved last. With maxMatches 4 and four active matches, the
        /// new-match button is hidden.
        /// </summary>
        private void RebuildMatchList()
        {
            // Destroy previous prefabs
            foreach (var matchButton in MatchButtonsList)
            {
                // Unity's Destroy takes effect later in the frame, but the list is cleared now, so
                // later code never sees the old buttons.
                Destroy(matchButton.gameObject);
            }
            MatchButtonsList.Clear();

            // Build new objects
            var matchList = GetMatchList();
            foreach (var match in matchList)
            {
                var matchButtonObj = Instantiate(matchButtonPrefab, matchButtonsParent, false);

                MatchButtonsList.Add(matchButtonObj);
                matchButtonObj.Initialize(this, matchesMenuScrollView, match);
                matchButtonObj.transform.localPosition = Vector3.zero;
            }

            UpdateNoMatchesMessage();

            UpdateMatchesCounter();

            // Moving it to the last sibling keeps the new-match button after the freshly created
            // match buttons in the layout.
            newMatchButton.transform.SetAsLastSibling();
            if (MatchButtonsList.Count >= maxMatches)
            {
                newMatchButton.gameObject.SetActive(false);
                return;
            }
            newMatchButton.gameObject.SetActive(true);
        }

        private void UpdateNoMatchesMessage()
        {
            // The label is only hidden here, when there is at least one match button.
            if (MatchButtonsList.Count > 0)
            {
                noMatchesLabel.SetActive(false);
            }
        }

        private void MatchUserUpdate(OnlineLobby.User user, OnlineLobby.Match match)
        {
            MatchUpdate(match);
        }

        /// <summary>
        /// Reinitializes the active button showing this match, compared by reference. A match with
        /// no button is ignored.
        /// </summary>
        private void MatchUpdate(OnlineLobby.Match match)
        {
            foreach (var item in MatchButtonsList)
            {
                if (item.gameObject.activeSelf && item.Match == match)
                {
                    item.Initialize(this, matchesMenuScrollView, match);
                }
            }
        }

        private void ManageUser(OnlineLobby.User item)
        {
            // The management screen gets the local blocklist from the online menu's shared data.
            OnlineBlockList state = OnlineMenuContent.GetData(currSys.sharedState).localBlocklist;
            OnlineManagePlayer.Show(currSys, item, state);
        }

        /// <summary>
        /// The user argument is not read. The list is always rebuilt from the lobby's current
        /// users, and selection is disabled on each new button.
        /// </summary>
        private void RebuildUserList(OnlineLobby.User user)
        {
            // Destroy previous prefabs
            foreach (PlayerButton item in playerButtonsList)
            {
                // Unity's null comparison also catches buttons whose objects were already
                // destroyed, so those are skipped.
                if (item != null && item.gameObject != null)
                {
                    Destroy(item.gameObject);
                }
            }
            playerButtonsList.Clear();

            var userList = GetUserList();

            foreach (OnlineLobby.User item in userList)
            {
                var playerButton = Instantiate(playerButtonPrefab, playerButtonsParent, false);
                playerButton.Initialize(this, playersMenuScrollView, item);
                playerButton.transform.localPosition = Vector3.zero;
                playerButtonsList.Add(playerButton);
                MenuButton menuButton = playerButton.GetComponentInChildren<MenuButton>();
                if (menuButton != null)
                {
                    menuButton.DisableSelection = true;
                }
            }

            UpdatePlayerCounter();
        }

        private void UpdatePlayerCounter()
        {
            // Calls GetUserList again, which refills the shared list. For example, 3 users in a
            // lobby of 8 members gives "3/8".
            playersCounter.text = GetUserList().Count.ToString() + "/" + CurrData.lobby.BaseLobby.GetMaxMembers().ToString();
        }

        private void UpdateMatchesCounter()
        {
            // Shows active matches against the local cap, so 2 matches with maxMatches 4 reads
            // "2/4".
            matchesCounter.text = GetMatchList().Count.ToString() + "/" + maxMatches.ToString();
        }

        /// <summary>
        /// Compares by reference. The scan stops at the first inactive button and returns null if
        /// no earlier button belongs to the user.
        /// </summary>
        private PlayerButton ItemForUser(OnlineLobby.User user)
        {
            foreach (var item in playerButtonsList)
            {
                if (item != null)
                {
                    if (item.User == user)
                    {
                        return item;
                    }
                    if (!item.gameObject.activeSelf)
                    {
                        break;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the button of the updated user is reinitialized. If no button is found, the code
        /// logs a warning and leaves the list unchanged.
        /// </summary>
        private void RebuildUserData(OnlineLobby.User user)
        {
            var item = ItemForUser(user);
            if (item != null)
            {
                item.Initialize(this, playersMenuScrollView, user);
                return;
            }
            Debug.LogWarning("No user item set up for user " + user.Id.UserId);
        }
        #endregion

        /// <summary>
        /// Swaps the scroll view in menuScreen.update the same way the input flow is swapped. The
        /// new view's focus is pointed at the input flow currently in the update list, so focus
        /// moves between the two. Passing null only removes the current view.
        /// </summary>
        public void SetCurrentMenuScrollView(MenuScrollView menuScrollView = null)
        {
            menuScreen.update.Remove(GetCurrentMenuScrollView());
            if (menuScrollView)
            {
                menuScreen.update.Add(menuScrollView);

                // Re attach the menu input flow
                (menuScrollView.scrollFocus as ScrollViewFocusInputFlow).focusOn = GetCurrentMenuInputFlow();
            }
        }

        private MenuScrollView GetCurrentMenuScrollView()
        {
            MenuScrollView menuScrollView = null;
            // Matches the exact type only. With several scroll views in the list, the last one
            // found is returned.
            foreach (MenuUpdatable u in menuScreen.update)
            {
                // Dirty but is there a better way to fint the type using reflection?
                if (u.GetType() == typeof(MenuScrollView))
                {
                    menuScrollView = (MenuScrollView)u;
                }
            }
            return menuScrollView;
        }
    }
}
