/*
 * Drives a controller-navigable online lobby menu in Unity. Named screens in allScreens are
 * swapped by DoSwitchScreen, which hides the old screen and shows the new one with an optional
 * args object. Show connects a network client behind a wait screen, builds the connections and a
 * lobby searcher, then opens the search screen. From there, the search, quick-start and join
 * actions each run an async job through WaitForJob and, on success, switch to the lobby list or
 * the lobby main screen. Update reads menu input every frame and turns it into a click, a back or
 * a directional move on the active screen.
 */
using Quatevik.Async;
using SlapNetwork;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class OnlineTestMenu : MonoBehaviour
    {

        /// <summary>
        /// Wraps one button's Transform. Visibility comes from its GameObject, so Active is false
        /// while the button or any of its parents is inactive.
        /// </summary>
        public class MenuButton
        {
            [System.Serializable]
            public class Data
            {
                public string id;
                public Transform root;
            }

            public MenuButton(Data d) {
                root = d.root;
                this.Id = d.id;
            }
            private Transform root;
            public string Id { get; private set; }

            public Vector3 Pos { get { return root.position; } }

            public bool Active { get { return root.gameObject.activeInHierarchy; } }

            public Transform Root { get { return root; } }

            public object State { get; set; }

            public System.Action<MenuButton> OnClick { get; set; }

            public void Show() {
                root.gameObject.SetActive(true);
            }
            public void Hide() {
                root.gameObject.SetActive(false);
            }

            public void Select() {
            }
            public void Deselect() {
            }


        };


        
     

        /// <summary>
        /// Base class for a screen. It owns the list of navigable buttons (the inspector buttons,
        /// the back button and whatever subclasses add), the current selection and the screen to
        /// return to. Subclasses hook into DoShow, DoHide and DoGoBack, and the public Show and
        /// Hide wrap those hooks with the shared root toggle and bookkeeping.
        /// </summary>
        public abstract class MenuScreen
        {
            [System.Serializable]
            public class BaseData
            {
            
                public GameObject root;
                public List<MenuButton> buttons;
                public MenuButton backBtn;
            }

            private BaseData baseData;
            private MenuScreen prevScreen; 
            private List<MenuButton> currentButtons;
            protected MenuButton activeButton;

            protected MenuScreen(BaseData d, OnlineTestMenu menu) {
                this.baseData = d;
                this.Menu = menu;
                // Copied so that adding the back button and subclass buttons never alters the
                // serialized list.
                currentButtons = new List<MenuButton>(d.buttons);

                if (d.backBtn != null) {
                    // Wired here so the back button goes through the same DoGoBack path as the No
                    // input.
                    d.backBtn.OnClick = (_) =>  {
                        this.Back();
                    };
                    currentButtons.Add(d.backBtn);
                }
            }

            public OnlineTestMenu Menu { get; private set; }

            protected virtual void DoShow(MenuScreen prev, object args) {
            }
            public void Show(MenuScreen prev, object args) {
                // Activated first because the Active checks use activeInHierarchy, which is false
                // for every button while the root is off.
                baseData.root.SetActive(true);
                this.prevScreen = prev;
                var ws = prevScreen as WaitScreen;
                // A wait screen is skipped as the return target. For search → wait → lobbylist,
                // Back on lobbylist returns to search. Every stored prevScreen is resolved this
                // way, so it is never a WaitScreen, and going back never reopens the wait screen,
                // whose DoShow needs non-null Args.
                if (ws != null) { this.prevScreen = ws.prevScreen;  }
                DoShow(prev, args);
                // Runs after DoShow so that buttons a subclass added are also candidates.
                SelectBestButton();

            }

            protected virtual void DoHide(MenuScreen next) {
            }
            public void Hide(MenuScreen next) {
                baseData.root.SetActive(false);
                DoHide(next);
            }

            protected void AddButtons(List<MenuButton> btns) {
                currentButtons.AddRange(btns);
            }

            /// <summary>
            /// Stable in-place compaction: kept buttons shift down to index j, then the tail is cut
            /// once. Example: [a,b,c,d] minus {b,d} keeps a and c at indices 0 and 1, j becomes 2,
            /// and RemoveRange(2, 2) drops the rest.
            /// </summary>
            protected void RemoveButtons(List<MenuButton> btns) {
                int j = 0;
                int n = currentButtons.Count;
                for (int i = 0; i < n; i++) {
                    var b = currentButtons[i];
                    if (!btns.Contains(b)) {
                        currentButtons[j++] = b;
                    }
                }
                if (j != n) {
                    currentButtons.RemoveRange(j, n - j);
                }

            }

            private void Select(MenuButton btn) {

                if (activeButton != null) {
                    activeButton.Deselect();
                }
                this.activeButton = btn;
                if (activeButton != null) {
                    activeButton.Select();
                }


            }

            /// <summary>
            /// Keeps an existing visible selection, so returning to a screen preserves the cursor.
            /// Otherwise the button with the greatest y wins, with the first one winning ties;
            /// candidates are compared by position only. currentButtons must not be empty, or index
            /// 0 throws.
            /// </summary>
            protected void SelectBestButton() {
                if (activeButton != null && activeButton.Active) {
                    return;
                }

                var best = this.currentButtons[0];
                var p = this.currentButtons[0].Pos;

                for (int i = 1; i < this.currentButtons.Count; i++) {
                    var np = this.currentButtons[i].Pos;
                    if (np.y > p.y) {
                        best = this.currentButtons[i];
                        p = np;
                    }
                }
                Select(best);
            }

            /// <summary>
            /// D is the move direction, for example (0,1) for up. C points from the current button
            /// to a candidate, so a positive dot product means the candidate lies along D. The
            /// smallest positive projection wins, which is the nearest button along that axis.
            /// Sideways distance is ignored.
            /// </summary>
            private MenuButton GetNextButton(Vector2 D) {
                Vector3 pos;
                if (activeButton != null) {
                    pos = activeButton.Pos;
                } else {
                    // With no selection, the start point sits far above the layout. Every button
                    // then has a positive projection when moving down, so the lowest positive one
                    // (the top button) is chosen.
                    pos = Vector3.up * 10000f;
                }

                MenuButton cand = null;
                float best = 0;
                for (int i = 0; i < this.currentButtons.Count; i++) {
                    var btn = currentButtons[i];
                    if (!btn.Active) continue;

                    var p = btn.Pos;

                    var C = p - pos;
                    var d = Vector2.Dot(new Vector2(C.x, C.y), D);
                    if (d > 0) {
                       
                        // Strict < keeps the earlier button when two projections are equal.
                        if ((cand == null) || d < best) {
                            cand = btn;
                            best = d;
                        }
                    }
                }

                return cand;
            }

            /// <summary>
            /// Returns false and leaves the selection unchanged when no visible button lies in
            /// direction D.
            /// </summary>
            public bool NextButton(Vector2 D) {
                var c = GetNextButton(D);
                if (c != null) {
                    Select(c);
                    return true;
                } else {
                    return false;
                }
            }

            /// <summary>
            /// Switches without args, so the earlier screen's DoShow sees null and keeps its
            /// previous state. For example, the lobby list shows its last results again.
            /// </summary>
            protected virtual void DoGoBack() {
                if (prevScreen != null) {
                    Menu.DoSwitchScreen(prevScreen);
                }
            }


            public void ClickCurrent() {
                if ((activeButton != null) && (activeButton.OnClick != null)) {
                    activeButton.OnClick(activeButton);
                }
            }

            public void Back() {
                this.DoGoBack();
            }
        }

        /// <summary>
        /// Entry screen. Its inspector buttons with the ids search, start and quick get their
        /// handlers by id.
        /// </summary>
        private class LobbySearchScreen : MenuScreen
        {
            [System.Serializable]
            public class Data : MenuScreen.BaseData
            {
            }


            public LobbySearchScreen(Data data, OnlineTestMenu menu)
                : base(data, menu) {

                var btns = data.buttons;
                ConnectButtonActions(btns, new Dictionary<string, System.Action<MenuButton>>  {
                    { "search", ClickedSearch },
                    { "start", ClickedStart },
                    { "quick", ClickedQuick },
                });
            }


            /// <summary>
            /// The search results reach this continuation only through WaitForJob, which throws
            /// instead of passing them on once the user has cancelled.
            /// </summary>
            private void ClickedSearch(MenuButton btn) {
                Menu.WaitForJob("Searching for lobbies", () => {
                    return Menu.lobbySearcher.SearchLobbies(OnlineLobbySearcher.SearchModeAll);
                }).Then( res => {
                    Menu.SwitchScreen("lobbylist", new LobbyListScreen.Args(res));
                });
            }

            private void ClickedStart(MenuButton btn) {
                Menu.SwitchScreen("createlobby");
            }

            /// <summary>
            /// Joins the best lobby found, or starts a new one with the given title and
            /// StartMode.None, then opens it in lobbymain.
            /// </summary>
            private void ClickedQuick(MenuButton btn) {
                Menu.WaitForJob("Quickstarting", () => {
                    return Menu.lobbySearcher.JoinBestOrStart(OnlineLobbySearcher.SearchModeAll, 
                        OnlineLobbySearcher.DefaultStartMode("Test lobby", OnlineLobby.StartMode.None));
                }).Then(res => {
                    Menu.SwitchScreen("lobbymain", new LobbyMainScreen.Args(res));
                });
            }



        }

        /// <summary>
        /// Shows one cloned button per search result. The clones live in lobbyList and are reused
        /// across shows.
        /// </summary>
        private class LobbyListScreen : MenuScreen
        {
            [System.Serializable]
            public class Data : MenuScreen.BaseData
            {
                public MenuButton.Data listBtn;
            }

            private Data data;

            List<MenuButton> lobbyList = new List<MenuButton>();
            public LobbyListScreen(Data d, OnlineTestMenu menu) : base(d, menu) {
                this.data = d;
            }


            protected override void DoShow(MenuScreen prev, object args) {
                if (args != null) {
                    var a = (Args)args;


                    // The clones that MapButtons creates go into lobbyList; the pool joins the
                    // navigable set below on every show.
                    MapButtons(a.lobbies, lobbyList, data.listBtn, (btn, l) => {
                        var text = btn.Root.GetComponentInChildren<Text>();
                        if (text != null) {
                            text.text = l.LocalizedTitle;
                        }

                        btn.OnClick = (b) => {
                            ClickedLobby(b, l);
                        };
                    });
                 }
                base.AddButtons(lobbyList);
            }

            /// <summary>
            /// Pairs with the AddButtons call in DoShow; without this removal, each show would add
            /// the pool again and duplicate its entries.
            /// </summary>
            protected override void DoHide(MenuScreen next) {
                base.RemoveButtons(lobbyList);

            }

            /// <summary>
            /// l is captured separately for each button in DoShow, so each clone joins its own
            /// lobby.
            /// </summary>
            private void ClickedLobby(MenuButton btn, OnlineLobbySearcher.LobbyResult l) {
                Menu.WaitForJob("Joining lobby", () => {
                    return l.Join();
                }).Then(lobby => {
                    Menu.SwitchScreen("lobbymain", new LobbyMainScreen.Args(lobby));
                });
            }

            public class Args {
                public OnlineLobbySearcher.LobbyResult[] lobbies;
                public Args(OnlineLobbySearcher.LobbyResult[] l) {
                    this.lobbies = l;
                }
            }
        }



        private class RulesSubScreen
        {
            [System.Serializable]
            public class Data
            {
            }


        }

        private class CreateLobbyScreen : MenuScreen
        {
            [System.Serializable]
            public class Data : MenuScreen.BaseData
            {
            }

            public CreateLobbyScreen(Data d, OnlineTestMenu menu) : base(d, menu) {
            }
        }

        /// <summary>
        /// Holds the joined lobby through the menu's currentLobby. Showing this screen with Args
        /// takes over the lobby, and leaving it through Back leaves the lobby.
        /// </summary>
        private class LobbyMainScreen : MenuScreen
        {
            [System.Serializable]
            public class Data : MenuScreen.BaseData
            {
            }

            public LobbyMainScreen(Data d, OnlineTestMenu menu) : base(d, menu) {
            }

            private OnlineLobby lobby;

            protected override void DoShow(MenuScreen prev, object args) {
                if (args != null) {
                    var a = (Args)args;
                    // SetCurrentLobby leaves any lobby held before, so the menu keeps only one
                    // lobby at a time.
                    Menu.SetCurrentLobby(a.lobby);
               }
            }


            protected override void DoGoBack() {
                // The lobby is left before switching away, since the previous screens hold no
                // lobby.
                Menu.SetCurrentLobby(null);
                base.DoGoBack();
            }

            public class Args
            {
                public OnlineLobby lobby;
                public Args(OnlineLobby lobby) {
                    this.lobby = lobby;
                }
            }
        }

        /// <summary>
        /// Shown while a job runs. Args supplies the title and a cancel callback, and Back runs
        /// that callback before going back.
        /// </summary>
        private class WaitScreen : MenuScreen
        {
            [System.Serializable]
            public class Data : MenuScreen.BaseData
            {
                public Text title;
                public Text info;
            }

            private Data data;

            public WaitScreen(Data d, OnlineTestMenu menu) : base(d, menu) {
                this.data = d;
            }

            public void SetTitle(string text) {
                data.title.text = text;
            }

            public void SetInfo(string info) {
                data.info.text = info;
            }

            /// <summary>
            /// Changes only the info text; the screen stays until the user backs out or the caller
            /// switches.
            /// </summary>
            public void SetError(System.Exception error) {
                data.info.text = "Error: " + error.Message;
            }

            private Args currArgs;
            protected override void DoShow(MenuScreen prev, object args) {
                // The cast and dereference assume Args is present; a null args throws here.
                var a = ((Args)args);
                data.title.text = a.title;
                currArgs = a;
            }

            protected override void DoGoBack() {
                if (currArgs != null) {
                    if (currArgs.onCancel != null) {
                        // From WaitForJob this callback only sets the cancelled flag. The job
                        // itself keeps running, and its outcome is turned into an exception.
                        currArgs.onCancel();
                    }
                }
                base.DoGoBack();
            }

            public class Args
            {
                public string title;
                public System.Action onCancel;

                public Args(string title, System.Action onCancel) {
                    this.title = title;
                    this.onCancel = onCancel;
                }
            }

        }


        [SerializeField]
        LobbySearchScreen.Data _searchData;


        [SerializeField]
        LobbyListScreen.Data _lobbyListData;


        [SerializeField]
        CreateLobbyScreen.Data _createLobbyData;


        [SerializeField]
        LobbyMainScreen.Data _lobbyMainData;

        [SerializeField]
        WaitScreen.Data _waitData;

   

        /// <summary>
        /// Keys are the ids passed to SwitchScreen. The dictionary stays empty until Setup runs.
        /// </summary>
        private Dictionary<string, MenuScreen> allScreens = new Dictionary<string, MenuScreen>();



        /// <summary>
        /// Matches buttons to handlers by Id. Buttons with empty ids, such as pooled clones, and
        /// buttons whose ids are missing from actions keep their current OnClick.
        /// </summary>
        static void ConnectButtonActions(List<MenuButton> buttons, Dictionary<string, System.Action<MenuButton>> actions) {
            foreach (var b in buttons) {
                System.Action<MenuButton> a;
                if (string.IsNullOrEmpty(b.Id)) {
                    continue;
                }
                if (actions.TryGetValue(b.Id, out a)) {
                    b.OnClick = a;
                }
            }
        }

        /// <summary>
        /// Reuses the first inactive button in the pool. Otherwise it clones the template under the
        /// same parent with an empty id and adds the clone to the pool. The template is not put in
        /// the pool, so it is never shown or reused here.
        /// </summary>
        static MenuButton GetFreeButton(List<MenuButton> btns, MenuButton.Data baseBtn) {
            foreach (var b2 in btns) {
                if (!b2.Active) {
                    b2.Show();
                    return b2;
                }
            }


            Transform inst = GameObject.Instantiate(baseBtn.root, baseBtn.root.parent);
           
            var b = new MenuButton(new MenuButton.Data() {
                root = inst, id = ""
            });
            btns.Add(b);
            b.Show();
            return b;
        }

        /// <summary>
        /// Hides the whole pool, then takes one free button per item and lets f fill it. With a
        /// pool of 5 and 3 items, 3 buttons are reused and 2 stay hidden. With a pool of 2 and 3
        /// items, one clone is made and the pool grows to 3. The pool never shrinks.
        /// </summary>
        static void MapButtons<T>(IEnumerable<T> data, List<MenuButton> buttonList, MenuButton.Data baseBtn, System.Action<MenuButton, T> f) {

            foreach (var b in buttonList) {
                b.Hide();
            }

            foreach (T d in data) {
                MenuButton btn = GetFreeButton(buttonList, baseBtn);
                f(btn, d);
            }
        }

        /// <summary>
        /// Switches to the wait screen before starting the job. The cancel callback only flips a
        /// local flag. After a cancel, a success becomes an OperationCanceledException and an error
        /// is rethrown without touching the screen. Without a cancel, an error is shown on the wait
        /// screen and rethrown, so the caller's error handler still runs. After a success the wait
        /// screen stays until the caller switches.
        /// </summary>
        private Job<T> WaitForJob<T>(string title, System.Func<Job<T>> job)
        {
            bool cancelled = false;
            var screen = (WaitScreen)SwitchScreen("wait", new WaitScreen.Args(title, () => { cancelled = true; }));

            return job().Then(t => {
                if (cancelled) {
                    throw new System.OperationCanceledException("User cancel");
                }
                return t;
            }, err => {
                if (!cancelled) {
                    screen.SetError(err);
                }
                throw err;
            });
        }

        OnlineLobbySearcher lobbySearcher;

         /// <summary>
         /// Must run before any SwitchScreen. Each screen constructor wires its own buttons, so
         /// this also connects the button handlers.
         /// </summary>
         void Setup() {
            this.allScreens = new Dictionary<string, MenuScreen>() {
                { "search", new LobbySearchScreen(_searchData, this) },
                { "wait", new WaitScreen(_waitData, this) },
                { "lobbylist", new LobbyListScreen(_lobbyListData, this)},
                { "createlobby", new  CreateLobbyScreen(_createLobbyData, this)},
                { "lobbymain", new LobbyMainScreen(_lobbyMainData, this)},

            };

        }

        private MenuScreen activeScreen;

        private OnlineLobby currentLobby;


        /// <summary>
        /// Leaves any previously held lobby before storing the new one; passing null only leaves.
        /// </summary>
        private void SetCurrentLobby(OnlineLobby lobby) {
            if (currentLobby != null) {
                currentLobby.Leave();
            }
            currentLobby = lobby;
        }

        


        private IClient localClient;
        private OnlineConnections localConns;


        /// <summary>
        /// An unknown id logs a warning and returns null, which DoSwitchScreen treats as hiding
        /// every screen.
        /// </summary>
        private MenuScreen GetScreen(string id) {
            MenuScreen result;
            if (!allScreens.TryGetValue(id, out result)) {
                UnityEngine.Debug.LogWarning("No screen " + id);
            }
            return result;
        }

        private MenuScreen SwitchScreen(string id, System.Object args = null) {
            return DoSwitchScreen(GetScreen(id), args);
        }

        /// <summary>
        /// Order matters: the old screen is hidden with next, activeScreen is updated, and only
        /// then is next shown with the old screen as prev, so Show can record where Back should
        /// lead.
        /// </summary>
        private MenuScreen DoSwitchScreen(MenuScreen next, System.Object args = null) {
            var prev = activeScreen;

            if (activeScreen != null) {
                activeScreen.Hide(next);
            }
            this.activeScreen = next;
            if (activeScreen != null) {
                activeScreen.Show(prev, args);
            }
            return next;
        }


        public void Show() {
            WaitForJob("Connecting", () => {
                // The inner Then stores the client as soon as it connects, before the wait-screen
                // checks, so the error branch below can disconnect it after a cancel. The
                // assignment expression yields c, so the job still results in the client.
                return SlapNet.GetNetwork().Connect(SlapNet.GetPlatform(), new ConnectParams())
                    .Then(c => localClient = c);
            }).Then(client => {
                localConns = new OnlineConnections(client);
              
                // A fresh, empty block list that is separate from
                // OnlineBlockListLoader.LocalBlockList and is not loaded from its file.
                var bm = new OnlineBlockList();
              
                
                // The wait screen is active at this point, so the search screen records the wait
                // screen's own prev as its return target.
                this.Show(new OnlineLobbySearcher(client, this.localConns, bm));

            }, err => {
                if (localClient != null) {
                    localClient.Disconnect();
                }
            });
        }

        public void Show(OnlineLobbySearcher searcher) {
            this.lobbySearcher = searcher;
            this.SwitchScreen("search");
        }

        /// <summary>
        /// Tears down in order: hides the active screen, leaves the lobby, closes the connections,
        /// then disconnects the client. The fields are nulled afterwards, so a later Show builds
        /// new ones.
        /// </summary>
        public void Hide() {
            this.DoSwitchScreen(null);
            if (this.currentLobby != null) {
                this.currentLobby.Leave();
                this.currentLobby = null;
            }

            if (localConns != null) {
                localConns.Close();
            }
            if (this.localClient != null) {
                this.localClient.Disconnect();
            }
            localConns = null;
            localClient = null;


        }


        private void MoveSelection(Vector2 D) {
            if (activeScreen != null) {
                activeScreen.NextButton(D);
            }
        }

        private void ClickCurrent() {
            if (activeScreen != null) {
                activeScreen.ClickCurrent();
            }
        }


        private void ClickBack() {
            if (activeScreen != null) {
                activeScreen.Back();
            }
        }







        private GameInput menuInput = new GameInput();


       

        /// <summary>
        /// Maps a pressed state to 1 or 0, so opposite directions cancel out when subtracted.
        /// </summary>
        static float B2F(bool b) {
            return b ? 1f : 0f;
        }

        /// <summary>
        /// Confirm takes priority over back, and back over movement, so a single frame triggers at
        /// most one action. Each action calls ClearFrames first.
        /// </summary>
        private void Update() {

            Controllers.PollMenuWithEverything(ref menuInput);
            var buff=menuInput.GetBuffer();
            if (Controllers.MenuYes(buff)) {
                menuInput.ClearFrames();
                ClickCurrent();
            } else if (Controllers.MenuNo(buff)) {
                menuInput.ClearFrames();
                ClickBack();
            } else {
                // Each axis is -1, 0 or 1, and left and right pressed together give 0. Diagonals
                // reach GetNextButton as (±1, ±1), where the projection adds the x and y offsets.
                var D = new Vector2(B2F(Controllers.MenuRight(buff))-B2F(Controllers.MenuLeft(buff)), B2F(Controllers.MenuUp(buff))-B2F(Controllers.MenuDown(buff)));
                // Any non-zero direction has a sqrMagnitude of 1 or 2, so this passes exactly when
                // a direction is held and not cancelled out.
                if (D.sqrMagnitude > 0.25f) {
                    menuInput.ClearFrames();
                    MoveSelection(D);
                }
            }
        }

    }
}
