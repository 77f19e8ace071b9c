/*
 * Keeps a stack of menu screens and turns requests to switch, pop up, close or go back into
 * ScreenState entries that Update acts on once per frame. Update sends input to the screen on
 * focusLayer, creates pending screens through screenLoader, closes and destroys hidden ones, and
 * sorts them by layer. Requests made while a visible screen is still uncreated go into
 * queuedActions, and one queued action runs per frame once loading ends. Popups raise focusLayer.
 * A switch replaces the topmost visible non-popup screen. Ids of opened screens go into
 * screenHistory for Back. A slime-out flag pair holds back creation of full screens, and the menu
 * background and preload assets are loaded lazily from Resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Quatevik.Async;
using UnityEngine.Events;
using Melvorio.Unlocks;
using UnityEngine.UI;

namespace Melvorio
{
    /// <summary>
    /// Main Menu API
    /// </summary>
    public class MenuSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it refers to the most recently awoken MenuSystem.
        /// </summary>
        public static MenuSystem CurrentSystem { get; private set; }
        /// <summary>
        /// Static and created at type initialisation, so all MenuSystem instances share one input
        /// source; Update polls it each frame.
        /// </summary>
        public static MenuInput MainInput { get; private set; } = new MenuInput();
        /// <summary>
        /// Copied from MainInput on every frame that yields an input event, or set directly through
        /// SetLastController.
        /// </summary>
        public GameController LastController { get; private set; }
        /// <summary>
        /// Backed by finishedSlimeTransition, which PlaySlimeOutTransition resets to false and
        /// OnFinishedSlimeTransition sets to true.
        /// </summary>
        public bool FinishedSlimeTransition
        {
            get { return finishedSlimeTransition; }
            set { finishedSlimeTransition = value; }
        }

        public Camera menuCamera;
        public bool enableMouse = true;
        /// <summary>
        /// Only read by GetMenuBackgroundAssetName, and only a PC entry in it changes the result.
        /// </summary>
        public List<Platform> PlatformsWithVideoBackground = new List<Platform>();
        public LoadMenuScreens screenLoader;
        public MenuSharedState sharedState;
        public MenuBottomBar bottomBar;
        /// <summary>
        /// Z distance placed between consecutive instantiated screens when they are repositioned by
        /// layer.
        /// </summary>
        public float layerthickness;
        public MenuButtonGraphics buttonGraphics;
        public ShopItemList BadgeUnlocks;
        public GameObject loadingCanvas;
        public GameObject loadingIcon;
        public Transform menuBackgroundParent;

        [HideInInspector]
        public MenuPreload MenuPreload;
        [HideInInspector]
        public MenuBackground MenuBackground;
        [HideInInspector]
        public CharactersDataPreload CharactersDataPreload;
        [HideInInspector]
        public StagesDataPreload StagesDataPreload;

        /// <summary>
        /// The last non-popup state that began closing in Update or was torn down by ClearMenu.
        /// </summary>
        [HideInInspector]
        public ScreenState ClosingScreenState;
        /// <summary>
        /// The last non-popup state that Update found visible but not yet instantiated.
        /// </summary>
        [HideInInspector]
        public ScreenState OpeningScreenState;

        public Animator slimeTransition;
        public ButtonSFXTrigger slimeTransitionSound;
        /// <summary>
        /// While true, Update holds back new non-popup screens until
        /// finishedPlayingSlimeOutTransition is set; PlaySlimeInTransition clears it.
        /// </summary>
        [HideInInspector]
        public bool PlayingSlimeOutTransition;
        /// <summary>
        /// The most recently instantiated non-popup screen.
        /// </summary>
        [HideInInspector]
        public MenuScreen OpeningScreen;
        private bool finishedPlayingSlimeOutTransition;
        private bool finishedSlimeTransition;

        /// <summary>
        /// Layer that receives input and MenuStateUpdate; PopupScreen raises it by one and
        /// ClosePopup lowers it by one.
        /// </summary>
        private int focusLayer;
        /// <summary>
        /// Updating screen states (internal)
        /// </summary>
        private bool isUpdating;
        /// <summary>
        /// If sorting the screens is necessary
        /// </summary>
        private bool doSortDepth;

        /// <summary>
        /// Entries are structs, so every change to an element has to be written back by index or it
        /// is lost.
        /// </summary>
        private List<ScreenState> screenStack = new List<ScreenState>();
        /// <summary>
        /// Ids of opened non-popup screens, oldest first; the last entry is the current screen.
        /// </summary>
        private List<string> screenHistory = new List<string>();
        /// <summary>
        /// Deferred requests, run first-in first-out by Update at most one per frame and only while
        /// nothing is loading.
        /// </summary>
        private Queue<Action> queuedActions = new Queue<Action>();
        /// <summary>
        /// Lets only one non-popup screen be instantiated at a time; it reopens when a non-popup
        /// closes or when no screen instance exists at all.
        /// </summary>
        private bool readyToCreateScreen = true;

        /// <summary>
        /// Bundles the system and shared state handed to screens for input and state updates.
        /// </summary>
        public struct UpdContext
        {
            public MenuSystem sys;
            public MenuSharedState sharedState;

            public UpdContext(MenuSystem sys, MenuSharedState sharedState)
            {
                this.sys = sys;
                this.sharedState = sharedState;
            }
        }

        public enum Platform
        {
            PC,
            Switch,
            PS4,
            PS5,
            XboxOne,
            XboxSeries,
        }

        /// <summary>
        /// Makes this instance the one reachable through the static CurrentSystem.
        /// </summary>
        private void Awake()
        {
            CurrentSystem = this;
        }

        /// <summary>
        /// Hide the menu, but do not stop the internal update yet.
        /// </summary>
        public void Hide()
        {
            // ClearMenu(false) also deletes the preloads and destroys the background, so the next
            // Show starts with an empty stack and has to load assets again.
            if (enableMouse)
            {
                Cursor.visible = false;
            }
            ClearMenu(false);
            menuCamera.enabled = false;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Does not rebuild any screens; a new switch or popup request is needed to fill the
        /// emptied stack.
        /// </summary>
        public void Show()
        {
            if (enableMouse)
            {
                Cursor.visible = true;
            }
            menuCamera.enabled = true;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Disable or enable internal updater. It is expected they do not update whilst pausing
        /// </summary>
        /// <param name="pause">If true, pause</param>
        public void Pause(bool pause)
        {
            // Disabling the component stops Unity calling Update, so input, screen creation,
            // closing and queued actions all stall until unpaused.
            enabled = !pause;
        }

        /// <summary>
        /// Get current screen
        /// </summary>
        /// <returns>Current screen id register</returns>
        public string CurrentScreen()
        {
            // History is only appended when a screen instance is created, so right after a switch
            // request this still returns the old screen; empty string when there is no history.
            if (screenHistory.Count > 0)
            {
                return screenHistory[screenHistory.Count - 1];
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get previous screen
        /// </summary>
        /// <returns>Previous screen id register</returns>
        public string PreviousScreen()
        {
            // Second-to-last history entry, or an empty string when fewer than two entries exist.
            if (screenHistory.Count > 1)
            {
                return screenHistory[screenHistory.Count - 2];
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Queue action that will activate after animation finishes
        /// </summary>
        /// <param name="f">Action to activate</param>
        public void QueueAction(Action f)
        {
            // The action runs in a later Update once no visible screen is waiting for its
            // instance; an exception from it is logged and does not stop the frame.
            queuedActions.Enqueue(f);
        }

        /// <summary>
        /// Request switching the screen. The effect activates after the current animation finishes, thus, it is not immediate.
        /// </summary>
        /// <param name="screen"></param>
        public void RequestSwitchScreen(string screen, Action<MenuScreen> onswitch = null, bool waitUntilGameInstanceIsNull = true, bool ignoreSlimeInTransition = false)
        {
            // Runs through a coroutine, so the request takes effect at the earliest when the
            // coroutine reaches the switch, and needs this GameObject active to start.
            StartCoroutine(RequestSwitchScreenDelayed(screen, onswitch, waitUntilGameInstanceIsNull, ignoreSlimeInTransition));
        }

        private IEnumerator RequestSwitchScreenDelayed(string screen, Action<MenuScreen> onswitch = null, bool waitUntilGameInstanceIsNull = true, bool ignoreSlimeInTransition = false)
        {
            // Only the GameInstance found at this moment is waited for; when none exists
            // FindObjectOfType gives null and the wait ends at once, after which unused assets are
            // unloaded.
            if (waitUntilGameInstanceIsNull)
            {
                GameInstance gameInstance = FindObjectOfType<GameInstance>();
                yield return new WaitUntil(() => gameInstance == null);
                yield return Resources.UnloadUnusedAssets();
            }
            // Checked after any waiting, so a switch that finds the update pass running or a
            // screen still loading is queued rather than changing screenStack directly.
            if (isUpdating)
            {
                queuedActions.Enqueue(() => SwitchToScreen(screen, onswitch, ignoreSlimeInTransition));
            }
            else
            {
                SwitchToScreen(screen, onswitch, ignoreSlimeInTransition);
            }
        }

        /// <summary>
        /// Switch to a given menu screen and get a given component
        /// </summary>
        /// <typeparam name="T">Type of component to wait for</typeparam>
        /// <param name="screen"></param>
        /// <returns>Task that resolves when the screen was opened</returns>
        public Job<T> SwitchAndFetch<T>(string screen) where T : Component
        {
            // Rejects at once for an unknown id; otherwise the job resolves inside Update when the
            // new screen is instantiated, before its MenuOpen runs.
            if (screenLoader.GetScreenIndex(screen) == -1)
            {
                return Job<T>.Rejected(new Exception("Screen not found: " + screen));
            }

            JobTag<T> tag = new JobTag<T>();
            RequestSwitchScreen(screen, (ms) =>
            {
                // Looks on the screen object and its children and takes the first match.
                T t = ms.GetComponentInChildren<T>();
                if (t != null)
                {
                    tag.Resolve(t);
                }
                else
                {
                    tag.Reject(new Exception("Component " + typeof(T) + " not found in screen " + screen + "; " + ms));
                }
            });
            return tag.Job;
        }

        /// <summary>
        /// Popup an overlay over the current screen
        /// </summary>
        /// <param name="screen"></param>
        public void RequestPopupScreen(string screen, Action<MenuScreen> onshow = null)
        {
            // Unlike a switch, a popup does not wait for a GameInstance to go away and is added in
            // the same call when nothing is loading.
            if (isUpdating)
            {
                queuedActions.Enqueue(() => PopupScreen(screen, onshow));
                return;
            }
            PopupScreen(screen, onshow);
        }

        /// <summary>
        /// Popup a given menu screen and return a given component.
        /// </summary>
        /// <typeparam name="T">Type of component to fetch</typeparam>
        /// <param name="screen">Screen to popup</param>
        /// <returns>Task that resolves when the screen has popped up</returns>
        public Job<T> PopupAndFetch<T>(string screen) where T : Component
        {
            // Same flow as SwitchAndFetch, but if the component is missing the popup that was just
            // opened is closed before rejecting.
            if (screenLoader.GetScreenIndex(screen) == -1)
            {
                return Job<T>.Rejected(new Exception("Screen not found: " + screen));
            }

            JobTag<T> tag = new JobTag<T>();
            RequestPopupScreen(screen, (ms) =>
            {
                T t = ms.GetComponentInChildren<T>();
                if (t != null)
                {
                    tag.Resolve(t);
                }
                else
                {
                    // Runs inside Update's creation step, where the popup's layer still equals
                    // focusLayer, so ClosePopup finds it, hides it and lowers focusLayer again.
                    ClosePopup();
                    tag.Reject(new Exception("Component " + typeof(T) + " not found in screen " + screen));
                }
            });
            return tag.Job;
        }

        /// <summary>
        /// Request to close the top popup screen.
        /// The effect activates after the current animations has finished, thus it is not immediate.
        /// </summary>
        public void RequestClosePopup()
        {
            // Deferred while loading so the popup being closed has an instance by the time it is
            // hidden.
            if (isUpdating)
            {
                queuedActions.Enqueue(() => { ClosePopup(); });
                return;
            }
            ClosePopup();
        }

        /// <summary>
        /// Removes one entry in history
        /// </summary>
        /// <returns></returns>
        private string PopScreenHistory()
        {
            // Returns null on an empty history instead of throwing.
            if (screenHistory.Count > 0)
            {
                int t = screenHistory.Count - 1;
                string h = screenHistory[t];
                screenHistory.RemoveAt(t);
                return h;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Closes a focused popup first; only without one does it step back in history.
        /// </summary>
        public void RequestBack()
        {
            if (IsPopupActive())
            {
                RequestClosePopup();
                return;
            }
            // Example: history [A, B, C] loses C and then B, leaving [A], and B is requested; when
            // B opens, AddScreenHistory appends it again to give [A, B].
            if (screenHistory.Count > 1)
            {
                PopScreenHistory();
                string h = PopScreenHistory();
                RequestSwitchScreen(h);
                return;
            }
            Debug.LogWarning("End of history");
        }

        /// <summary>
        /// Check if there is currently a popup in the forefront overlay
        /// </summary>
        public bool IsPopupActive()
        {
            // Scans from the top for the first visible entry on focusLayer and reports whether it
            // is a popup; false when none matches.
            for (int i = screenStack.Count - 1; i > -1; i--)
            {
                ScreenState state = screenStack[i];
                if (state.layer == focusLayer && state.view)
                {
                    return state.isPopup;
                }
            }
            return false;
        }

        /// <summary>
        /// Remove all menu screens instantly. This also triggers close animations
        /// for MenuScreens. Might invoke unwanted behaviour
        /// </summary>
        public void ClearMenu(bool keepPreloads = false)
        {
            // Pending depth sorting is dropped because every screen is removed here; screenHistory
            // and focusLayer are left as they are.
            if (!keepPreloads)
            {
                DeletePreloads();
            }
            doSortDepth = false;
            for (int i = screenStack.Count - 1; i > -1; i--)
            {
                var state = screenStack[i];
                // Decremented for every entry, created or not, to match the increment made when
                // the entry was added.
                screenLoader.DecrementHolder(state.loaderIndex);
                if (state.instance != null)
                {
                    // Called with true and then destroyed in the same call, so the screen gets no
                    // later frames in Update.
                    state.instance.MenuClose(true);
                    if (!state.isPopup)
                    {
                        ClosingScreenState = state;
                    }
                    GameObject.Destroy(state.instance.gameObject);
                }
            }
            // The stack is emptied in one step after the loop, so the loop can read entries by
            // index without removals shifting them.
            screenStack.Clear();
            UnloadAssets.UnloadUnusedAssetsAndTriggerGarbageCollection();
        }

        /// <summary>
        /// Hides the topmost visible non-popup screen and adds the new one on that screen's layer,
        /// so the old one closes in Update while the new one loads.
        /// </summary>
        private void SwitchToScreen(string screen, Action<MenuScreen> onSwitched, bool ignoreSlimeInTransition = false)
        {
            if (screenLoader.GetScreenIndex(screen) == -1)
            {
                Debug.LogWarning("Screen not found: " + screen);
                return;
            }
            // Old screen determines the focus layer; the screen that's currently focused.
            int focusLayerBeforeFocusing = focusLayer;
            // Disable these last, the previous interfacing layers.
            // May go beyond two if top is a popup.
            // Exit if a regular interface is found
            for (int i = screenStack.Count - 1; i > -1; i--)
            {
                // A copy of the stack entry; it is written back below after view is changed.
                ScreenState state = screenStack[i];
                if (state.view && !state.isPopup)
                {
                    // Example: focusLayer 1 with a popup on layer 1 over a screen on layer 0; the
                    // popup moves the candidate to 0, the screen on 0 is hidden, and the new
                    // screen lands on layer 0 under the popup.
                    focusLayerBeforeFocusing = state.layer;
                    state.view = false;
                    screenStack[i] = state;
                    break;
                }
                else if (state.view && state.isPopup && state.layer >= focusLayerBeforeFocusing)
                {
                    // Switching scene while there are popups, the screen stack will be
                    // disabled until the popup screens are closed.
                    focusLayerBeforeFocusing = state.layer - 1;
                }
            }
            // Set next screen to the top layer
            ScreenState newState = new ScreenState();
            // Visible but without an instance; Update creates it once the creation gate opens.
            newState.view = true;
            newState.loaderIndex = screenLoader.GetScreenIndex(screen);
            // The slime settings come from the loader's entry for this screen, with the
            // in-transition optionally turned off by the caller.
            newState.usesSlimeInTransition = screenLoader.screens[newState.loaderIndex].usesSlimeInTransition;
            newState.usesSlimeOutTransition = screenLoader.screens[newState.loaderIndex].usesSlimeOutTransition;
            if(ignoreSlimeInTransition)
            {
                newState.usesSlimeInTransition = false;
            }
            // Only switched screens get an id; popups keep a null id and never enter history.
            newState.id = screen;    
            // Keeps the loader's holder count up while the entry exists; Update or ClearMenu
            // decrements it when the entry is removed.
            screenLoader.IncrementHolder(newState.loaderIndex);
            newState.layer = focusLayerBeforeFocusing;
            newState.onswitch = onSwitched;
            screenStack.Add(newState);

            // Starts the slime-out only if one is not already running; Update then holds creation
            // until the out animation reports it has finished.
            if (newState.usesSlimeInTransition && !PlayingSlimeOutTransition)
            {
                PlaySlimeOutTransition();
            }
        }

        /// <summary>
        /// Puts a screen on a new layer above everything; focusLayer moves up at once, so input
        /// reaches no screen until the popup has an instance.
        /// </summary>
        private void PopupScreen(string screen, Action<MenuScreen> onSwitched)
        {
            if (screenLoader.GetScreenIndex(screen) == -1)
            {
                Debug.LogWarning("Screen not found: " + screen);
                return;
            }
            focusLayer++;
            // Set next screen to the top layer
            ScreenState newState = new ScreenState();
            newState.view = true;
            // Popups skip both the slime gate and readyToCreateScreen in Update, so they open even
            // while a full screen is waiting.
            newState.isPopup = true;
            newState.loaderIndex = screenLoader.GetScreenIndex(screen);

            screenLoader.IncrementHolder(newState.loaderIndex);
            newState.layer = focusLayer;
            newState.onswitch = onSwitched;
            screenStack.Add(newState);
        }

        /// <summary>
        /// Hides every visible popup on focusLayer, since the loop does not stop at the first
        /// match; Update then runs their close animations.
        /// </summary>
        private void ClosePopup()
        {
            bool closedPopup = false;
            for (int i = screenStack.Count - 1; i > -1; i--)
            {
                ScreenState state = screenStack[i];
                // Close the top popup in the focus layer
                if (state.layer == focusLayer && state.view && state.isPopup)
                {
                    closedPopup = true;
                    state.view = false;
                    screenStack[i] = state;
                }
            }
            // With nothing to close, focusLayer stays unchanged.
            if (!closedPopup)
            {
                Debug.LogWarning("Tried to close popup that didn't exist");
                return;
            }

            // Switch to new focus layer, which is the top layer now
            focusLayer--;
            // Finds the first visible entry on the lowered focus layer so the bottom bar can show
            // that screen's standard actions.
            for (int i = screenStack.Count - 1; i > -1; i--)
            {
                ScreenState state = screenStack[i];
                // Activate if not close
                if (state.layer == focusLayer && state.view)
                {
                    if (bottomBar != null)
                    {
                        bottomBar.SwitchedScreen(state.instance.standardActions);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Rearrange screen positions according to their layer
        /// </summary>
        private void SortMenuDepth()
        {
            // Orders the stack by ascending layer, then places instantiated screens from the top
            // down: with layers 0, 1, 2 and thickness 10, layer 2 sits at z 0, layer 1 at z 10 and
            // layer 0 at z 20.
            screenStack.Sort(CompareScreenState.Instance);
            Vector3 posL = Vector3.zero;
            for (int i = screenStack.Count - 1; i > -1; i--)
            {
                ScreenState state = screenStack[i];
                if (state.instance != null)
                {
                    state.instance.transform.localPosition = posL;
                    posL.z += layerthickness;
                }
            }
        }

        /// <summary>
        /// Pairs a screen's layer with its index in screenStack for reordering hierarchy siblings.
        /// </summary>
        private struct MenuOrderData
        {
            public int menuLayer;
            public int menuIdx;
        }

        private class MenuOrderDataSorter : IComparer<MenuOrderData>
        {
            public int Compare(MenuOrderData a, MenuOrderData b)
            {
                // Plain subtraction, ordering by ascending layer.
                return a.menuLayer - b.menuLayer;
            }
            public static MenuOrderDataSorter Instance = new MenuOrderDataSorter();
        }

        /// <summary>
        /// Reassigns the existing sibling slots of instantiated screens so lower layers take lower
        /// slots, and sets each canvas sortingOrder to its layer; returns false only for an empty
        /// stack.
        /// </summary>
        private bool SortMenuTransformOrder()
        {
            if (screenStack.Count == 0) return false;

            List<int> siblingsIdx = new List<int>(screenStack.Count);
            List<MenuOrderData> orderData = new List<MenuOrderData>(screenStack.Count);
            int i = 0;
            foreach (ScreenState screenState in screenStack)
            {
                if (screenState.instance != null)
                {
                    int siblingIndex = screenState.instance.transform.GetSiblingIndex();
                    siblingsIdx.Add(siblingIndex);
                    orderData.Add(new MenuOrderData
                    {
                        menuLayer = screenState.layer,
                        menuIdx = i
                    });
                }
                // Counts every entry, including uncreated ones, so menuIdx stays a valid
                // screenStack index.
                i++;
            }

            // Example: A on layer 1 at sibling 3 and B on layer 0 at sibling 5 give slots [3, 5]
            // and order B, A, so B moves to 3 and A to 5.
            siblingsIdx.Sort();
            orderData.Sort(MenuOrderDataSorter.Instance);

            Vector3 posL = Vector3.zero;
            for (int x = 0; x < orderData.Count; x++)
            {
                MenuOrderData dx = orderData[x];
                Transform screenT = screenStack[dx.menuIdx].instance.transform;
                Canvas screenC = screenT.GetComponentInChildren<Canvas>();
                if (screenC != null)
                {
                    screenC.sortingOrder = screenStack[dx.menuIdx].layer;
                }
                screenT.SetSiblingIndex(siblingsIdx[x]);
                // Positions are set here from the lowest layer up, but Update also sets
                // doSortDepth after creating a screen, so SortMenuDepth overwrites them later in
                // the same frame.
                screenT.localPosition = posL;
                posL.z += layerthickness;
            }

            return true;
        }

        /// <summary>
        /// Add a new entry to history buffer, erasing forward history
        /// if the current history state is in the past
        /// </summary>
        /// <param name="newScreen">New screen to add to the history</param>
        private void AddScreenHistory(string newScreen)
        {
            // Example: [A, B, C] plus B removes C, then B, then stops, giving [A], and B is
            // appended to make [A, B]; a new id is simply appended.
            if (screenHistory.Contains(newScreen))
            {
                // forget forwards history
                for (int i = screenHistory.Count - 1; i >= 0; i--)
                {
                    var h = screenHistory[i];
                    screenHistory.RemoveAt(i);
                    if (h == newScreen)
                    {
                        break;
                    }
                }
            }
            screenHistory.Add(newScreen);
        }

        /// <summary>
        /// Returns the topmost visible, instantiated entry on focusLayer, or a default ScreenState
        /// and false when none exists yet.
        /// </summary>
        private bool GetFocusLayer(out ScreenState state)
        {
            for (int i = screenStack.Count - 1; i >= 0; i--)
            {
                ScreenState s = screenStack[i];
                if (s.view && s.layer == focusLayer && s.instance != null)
                {
                    state = s;
                    return true;
                }
            }
            state = new ScreenState();
            return false;
        }

        /// <summary>
        /// True while any visible entry still has no instance; this keeps isUpdating set and holds
        /// back queued actions.
        /// </summary>
        private bool IsLoading()
        {
            foreach (ScreenState state in screenStack)
            {
                if (state.view && state.instance == null)
                {
                    return true;
                }
            }
            return false;
        }

        public void SetLastController(GameController gameController)
        {
            LastController = gameController;
        }

        /// <summary>
        /// Each frame runs keyboard or pad input, then mouse input, then the screen pass, one
        /// queued action, the depth sort, the bottom bar, and finally the shared-state change
        /// flags.
        /// </summary>
        private void Update()
        {
            MenuInputEvent ev;
            // The event is recycled in finally, so it goes back to MainInput even if the screen
            // throws while consuming it.
            if (MainInput.Update(out ev, Time.unscaledDeltaTime))
            {
                LastController = MainInput.LastController;
                try
                {
                    ScreenState state;
                    if (GetFocusLayer(out state))
                    {
                        // Only the focused screen gets input; screens still loading or on lower
                        // layers get none.
                        state.instance.ConsumeInput(new UpdContext(this, sharedState), ev);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                finally
                {
                    MainInput.RecycleEvent(ev);
                }
            }

            // Cursor visibility is forced every frame, so it overrides Hide's setting once the
            // menu is active again.
            if (enableMouse)
            {
                Cursor.visible = true;

                Camera currentCamera = menuCamera;
                // Falls back to Camera.current when no menu camera is assigned.
                if (currentCamera == null) currentCamera = Camera.current;

                Vector2 mousePos;
                if (MainInput.UpdateMousePos(out mousePos))
                {
                    try
                    {
                        if(GetFocusLayer(out ScreenState state))
                        {
                            state.instance.ConsumeMouseMove(new UpdContext(this, sharedState), mousePos, currentCamera);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                if (MainInput.PollMouseClick(out mousePos))
                {
                    try
                    {
                        if(GetFocusLayer(out ScreenState state))
                        {
                            state.instance.ConsumeMouseClick(new UpdContext(this, sharedState), mousePos, currentCamera);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            else
            {
                Cursor.visible = false;
            }

            // Load and remove scenes (only calls MenuClose. Remove from list in the next frame;
            // after any animation or delay that might occur)
            isUpdating = true;
            // isUpdating is set for the pass so requests made from screen callbacks are queued
            // instead of changing screenStack mid-loop; walking from the end keeps RemoveAt from
            // skipping entries.
            for (int i = screenStack.Count - 1; i >= 0; i--)
            {
                ScreenState state = screenStack[i];
                if (state.view)
                {
                    // Should it create the screen?
                    MenuScreen screen = state.instance;
                    if (screen != null)
                    {
                        // Menu screen exists; update it
                        if (state.layer == focusLayer)
                        {
                            // Only screens on the focus layer get state updates, while every
                            // visible screen gets visual updates.
                            screen.MenuStateUpdate(new UpdContext(this, sharedState));
                        }
                        screen.MenuVisUpdate(sharedState);
                    }
                    else
                    {
                        // Create the screen; preload
                        if (!state.isPopup)
                        {
                            OpeningScreenState = state;
                        }
                        // With no instance anywhere, nothing can close and reopen the gate, so it
                        // is reopened here.
                        if (!ExistsActiveScreen())
                        {
                            readyToCreateScreen = true;
                        }
                        // Example: after a switch that starts a slime-out,
                        // PlayingSlimeOutTransition is true and the finished flag false, so a full
                        // screen waits until OnFinishedPlayingSlimeOutTransition; a popup passes
                        // regardless.
                        if((readyToCreateScreen && (!PlayingSlimeOutTransition || finishedPlayingSlimeOutTransition)) || state.isPopup)
                        {
                            // When loading fails, the entry keeps no instance, is tried again next
                            // frame and keeps IsLoading true.
                            if(screenLoader.TryLoadScreen(state.loaderIndex, out MenuScreen menuScreen))
                            {
                                // Here the screen was added
                                state.instance = Instantiate<MenuScreen>(menuScreen, transform);
                                // The callback is taken out and cleared so it can fire only once
                                // for this entry.
                                Action<MenuScreen> onswitch = state.onswitch;
                                state.onswitch = null;

                                state.instance.UsesSlimeOutTransition = state.usesSlimeOutTransition;
                                // Written back before any callback runs, so code reached from the
                                // callbacks sees the instance in the stack.
                                screenStack[i] = state;

                                Canvas canvas = state.instance.GetComponentInChildren<Canvas>();
                                if (canvas != null)
                                {
                                    canvas.sortingOrder = state.layer;
                                }

                                // Reposition the menu in layers in scene, grabbing the bottom-most menu-layer that wasn't previously active
                                if (state.layer != focusLayer)
                                {
                                    // A screen created below the focused layer, such as one
                                    // switched in under a popup, is moved in the hierarchy so it
                                    // does not cover the popup.
                                    Debug.LogWarning("Reordering menu transform hierarchy to conform to layering");
                                    if (!SortMenuTransformOrder())
                                    {
                                        Debug.LogWarning("There was nothing to reorder, shifting focus to new menuscreen");
                                        focusLayer = state.layer;
                                    }
                                }

                                // Uses the id stored at switch time; screens flagged ignoreHistory
                                // stay out of Back navigation.
                                if (!state.instance.ignoreHistory && !state.isPopup)
                                {
                                    AddScreenHistory(state.id);
                                }

                                if (onswitch != null)
                                {
                                    // Runs before MenuOpen; this is where SwitchAndFetch and
                                    // PopupAndFetch resolve or reject.
                                    onswitch(state.instance);
                                }
                                state.instance.MenuOpen(this, sharedState);
                                if (bottomBar != null)
                                {
                                    if (state.view && state.layer == focusLayer)
                                    {
                                        // The bar only follows screens that open on the focus
                                        // layer, so a screen opened under a popup leaves the
                                        // popup's actions in place.
                                        bottomBar.SwitchedScreen(state.instance.standardActions);
                                    }
                                }
                                doSortDepth = true;
                                if (!state.isPopup)
                                {
                                    OpeningScreen = state.instance;
                                    // Blocks further non-popup creation until a non-popup reaches
                                    // Closed or no instance is left.
                                    readyToCreateScreen = false;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Hidden entries move from Present to a close call, and from Closed to
                    // destruction and removal.
                    MenuScreen screen = state.instance;
                    // Screen is inactive
                    if (screen != null)
                    {
                        // Menu screen exists; run if needed
                        screen.MenuVisUpdate(sharedState);
                        switch (screen.CurrentState)
                        {
                            case MenuScreen.State.Present:
                                // Called only while the state is Present, so the close starts
                                // once; other states just keep receiving visual updates.
                                screen.MenuClose(false);
                                if (!state.isPopup)
                                {
                                    ClosingScreenState = state;
                                }
                                break;
                            case MenuScreen.State.Closed:
                                if (!state.isPopup)
                                {
                                    // A closed full screen reopens the gate for the screen waiting
                                    // to replace it.
                                    readyToCreateScreen = true;
                                }
                                Destroy(screen.gameObject);
                                screenLoader.DecrementHolder(state.loaderIndex);
                                screenStack.RemoveAt(i);
                                doSortDepth = true;
                                break;
                        }
                    }
                    else
                    {
                        // Hidden before it was ever created, so it is dropped at once and its
                        // holder count released.
                        screenLoader.DecrementHolder(state.loaderIndex);
                        screenStack.RemoveAt(i);
                    }
                }
            }
            // Stays true after the pass while any visible screen is still uncreated, so later
            // requests keep being queued.
            isUpdating = IsLoading();

            if (!isUpdating && queuedActions.Count > 0)
            {
                // One action per frame, so a queued action that itself requests a screen waits for
                // that screen before the next action runs.
                Action lazyAction = queuedActions.Dequeue();
                try
                {
                    lazyAction();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            if (doSortDepth)
            {
                doSortDepth = false;
                SortMenuDepth();
            }

            if (bottomBar != null)
            {
                bottomBar.UpdateBar();
            }

            // Runs last so every screen has seen this frame's data-change flags before they are
            // cleared.
            sharedState.ClearDataChanged();
        }

        private class CompareScreenState : IComparer<ScreenState>
        {
            public static CompareScreenState Instance = new CompareScreenState();

            /// <summary>
            /// Ascending layer order for sorting screenStack.
            /// </summary>
            public int Compare(ScreenState a, ScreenState b)
            {
                return a.layer - b.layer;
            }
        }

        /// <summary>
        /// One menu entry: view false means the screen is closing or about to be dropped, and
        /// onswitch is cleared after its first call.
        /// </summary>
        public struct ScreenState
        {
            public bool view;
            public bool isPopup;
            public bool usesSlimeInTransition;
            public bool usesSlimeOutTransition;
            public int layer;
            public int loaderIndex;
            public string id;
            public MenuScreen instance;
            public Action<MenuScreen> onswitch;
        }

        /// <summary>
        /// Loads the preload asset only when none is cached, makes sure a menu background exists,
        /// and invokes the optional event on every call.
        /// </summary>
        public MenuPreload GetMenuDataPreload(UnityEvent optionalEvent = null)
        {
            if (MenuPreload == null)
            {
                MenuPreload = Resources.Load<MenuPreload>("MenuPreload");
            }
            CheckMenuBackground();
            if (optionalEvent != null)
            {
                optionalEvent.Invoke();
            }
            return MenuPreload;
        }

        /// <summary>
        /// Loaded from Resources on first use and cached until DeletePreloads clears it.
        /// </summary>
        public CharactersDataPreload GetCharactersPreload()
        {
            if (CharactersDataPreload == null)
            {
                CharactersDataPreload = Resources.Load<CharactersDataPreload>("CharactersDataPreload");
            }

            return CharactersDataPreload;
        }

        /// <summary>
        /// Loaded from Resources on first use and cached until DeletePreloads clears it.
        /// </summary>
        public StagesDataPreload GetStagesPreload()
        {
            if (StagesDataPreload == null)
            {
                StagesDataPreload = Resources.Load<StagesDataPreload>("StagesDataPreload");
            }

            return StagesDataPreload;
        }

        /// <summary>
        /// Unity's overloaded null check also treats an already destroyed background as null;
        /// clearing the cached references makes the next getter load again.
        /// </summary>
        public void DeletePreloads()
        {
            if (MenuBackground != null && MenuBackground.gameObject != null)
            {
                MenuBackground.RemoveVideo();
                Destroy(MenuBackground.gameObject);
            }
            MenuPreload = null;
            MenuBackground = null;
            CharactersDataPreload = null;
            StagesDataPreload = null;
            screenLoader.CleanAssets();
            UnloadAssets.UnloadUnusedAssetsAndTriggerGarbageCollection();
        }

        /// <summary>
        /// Shows or hides the loading canvas object.
        /// </summary>
        public void ToggleLoadingCanvas(bool value)
        {
            loadingCanvas.SetActive(value);
        }

        /// <summary>
        /// Shows or hides the loading icon object.
        /// </summary>
        public void ToggleLoadingIcon(bool value)
        {
            loadingIcon.SetActive(value);
        }

        /// <summary>
        /// Returns the last Present screen in stack order, or null when none is Present.
        /// </summary>
        public MenuScreen GetPresentScreen() {
            MenuScreen toReturn = null;

            foreach (var item in screenStack)
            {
                MenuScreen screen = item.instance;
                if (screen != null && screen.CurrentState == MenuScreen.State.Present)
                {
                    toReturn = screen;
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Counts any instance, visible or closing, so a screen still playing its close animation
        /// keeps this true.
        /// </summary>
        public bool ExistsActiveScreen()
        {
            foreach (var screen in screenStack)
            {
                if (screen.instance != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clearing PlayingSlimeOutTransition lifts the slime gate in Update;
        /// finishedPlayingSlimeOutTransition is left as it is.
        /// </summary>
        public void PlaySlimeInTransition()
        {
            PlayingSlimeOutTransition = false;
            slimeTransition.Play("SlimeIn");
        }

        /// <summary>
        /// Resets both finished flags, so a full screen requested afterwards waits until the out
        /// animation reports completion.
        /// </summary>
        public void PlaySlimeOutTransition()
        {
            PlayingSlimeOutTransition = true;
            finishedPlayingSlimeOutTransition = false;
            finishedSlimeTransition = false;
            slimeTransition.Play("SlimeOut");
            if(slimeTransitionSound != null)
            {
                slimeTransitionSound.PlaySound();
            }
        }

        /// <summary>
        /// Lets Update create the pending full screen even while the slime-out is still marked as
        /// playing.
        /// </summary>
        public void OnFinishedPlayingSlimeOutTransition()
        {
            finishedPlayingSlimeOutTransition = true;
        }

        /// <summary>
        /// Only sets the flag read through FinishedSlimeTransition.
        /// </summary>
        public void OnFinishedSlimeTransition()
        {
            finishedSlimeTransition = true;
        }

        /// <summary>
        /// Creates the background only when none exists, choosing the prefab by
        /// GetMenuBackgroundAssetName.
        /// </summary>
        public void CheckMenuBackground()
        {
            if (MenuBackground == null)
            {
                MenuBackground menuBackgroundPrefab = Resources.Load<MenuBackground>(GetMenuBackgroundAssetName());
                CreateMenuBackground(menuBackgroundPrefab);
            }
        }

        public void CreateMenuBackground(MenuBackground menuBackgroundPrefab)
        {
            // The instance is parented under menuBackgroundParent and kept in MenuBackground until
            // DeletePreloads destroys it.
            MenuBackground = Instantiate<MenuBackground>(menuBackgroundPrefab, menuBackgroundParent);
        }

        /// <summary>
        /// Returns the video asset name whenever PC is listed, regardless of which platform is
        /// running; any other entries do not change the result.
        /// </summary>
        public string GetMenuBackgroundAssetName()
        {
            string pictureBackground = "MenuBackground";
            string videoBackground = "MenuBackgroundVideo";

            foreach (Platform platform in PlatformsWithVideoBackground)
            {
                if (platform == Platform.PC)
                {
                    return videoBackground;
                }
            }

            return pictureBackground;
        }
    }
}
