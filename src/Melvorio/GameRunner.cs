/*
 * Drives one match from loading to its end on a fixed 60 Hz step. StartRun spawns a fresh
 * GameInstance, the GameMode given to SetMode and an optional pause menu, then sets the runner to
 * Loading. Update measures real time with a stopwatch and calls InternalUpdate, which walks
 * Loading, Prepare, PrepareWait, Running, Paused and Ended. Ending goes through CallGameEndOnce,
 * which fires the end callback, while CloseRun and ClearRunner destroy what was spawned. Virtual
 * members let subclasses replace the results game, the update loop and the online flags.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Melvorio {
    public class GameRunner : MonoBehaviour {
        public enum EndMode { Normal, Error, Cancel, ToMainMenu, ToArcade, Invite };
        public enum ErrorMode { None, Disconnect, Timeout, Other };

        /// <summary>
        /// Inactive and Stopped have no case in InternalUpdate, so in those states the match does
        /// not advance.
        /// </summary>
        public enum State { Inactive, Loading, Prepare, PrepareWait, Running, Paused, Ended, Stopped };

        //game instances
        [SerializeField] protected GameInstance spawnGame;
        protected GameInstance spawnedGame;
        public GameInstance SpawnedGame { get { return spawnedGame; } }
        /// <summary>
        /// The base runner computes results from the spawned game; overrides may return another
        /// instance.
        /// </summary>
        public virtual GameInstance ResultsCalcGame() { return spawnedGame; }

        //game setup instances
        [SerializeField] protected GameSetup setup;
        public GameSetup Setup { get { return setup; } }
        
        public bool GameReady;

        public GPSHolder gameSettings;
        public GameModeSetup.ItemConfig itemSettings;

        //game device functionalities
        [SerializeField] protected GamePause pausePrefab;
        protected GamePause spawnedPause;

        [SerializeField] public GameUI ui;
        public bool hideUI;

        protected GameMode spawnMode;
        protected GameMode mode;
        /// <summary>
        /// With this off, the Paused state only refreshes the UI and ignores the start button;
        /// StartRun turns it back on.
        /// </summary>
        public void DisablePauseUpdateForTraining(){updatePauseWhenPaused = false;}
        public void SetPausePrefab(GamePause gp) { pausePrefab = gp; }
        public Vector3 GetUIWorldPos(Vector3 screenPos){
            return ui.GetUIWorldPos(screenPos);
        }
        public virtual GameMode SpawnedMode { get { return mode; } }
        public ErrorMode Error { get; private set; }
        public virtual bool IsOnline { get { return false; } }
        public virtual bool IsOnlineQuickMatch { get { return false; } set { } }
        public virtual bool IsOnlineCompetetiveMatch { get { return false; } set { } }
        public virtual int OnlineLocalPlayerMask { get { return 0; } set { } }
        public virtual long[] OnlineCompetetiveRankings { get { return null; } set { } }

        public virtual GameModeSetup.Mode SpawnedModeType
        {
            get
            {
                // Endless is reported while no mode exists, such as before StartRun or after
                // CloseRun.
                if (mode == null) { return GameModeSetup.Mode.Endless; }
                return mode.ModeType;
            }
        }

        /// <summary>
        /// Needed before StartRun, which reads spawnMode.ModeType and instantiates spawnMode.
        /// </summary>
        public void SetMode(GameMode m) { spawnMode = m; }

        public virtual OnlineInputBuffer.BufferStatus GetOnlineBufferStatus()
        {
            return new OnlineInputBuffer.BufferStatus();
        }

        //internal
        protected GameRunner.State state;
        protected Action gameStart;
        protected Action<GameRunner.EndMode> gameEnd;
        /// <summary>
        /// Time step used while Ended; CallGameEndOnce resets it to 1 and each Ended step scales it
        /// by 0.95.
        /// </summary>
        protected float gameEndDT;

        [SerializeField] protected DevPhotoMode devPhoto;

        [NonSerialized] public bool criticalKOs;
        [NonSerialized] public int randomseed;

        private bool replayPlayback;
        private bool updatePauseWhenPaused = true;

        protected GameInput pauseInput = new GameInput();

        private System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Length of one fixed simulation step; Update consumes timePassed in units of this.
        /// </summary>
        protected double frameTime = 1.0 / 60.0;
        protected double timePassed;
        
        //clear out runner when going back to menu
        //needed so we do not have a hang-over instance active
        public void ClearRunner() {
            // Resets invite state and the setup's load requests and counts before CloseRun
            // destroys the spawned objects, then releases unused assets.
            gotInvite = false;
            if(invitesTag != null) {
                invitesTag.Clear();
            }

            setup.SetStageLoadRequests(false);
            setup.SetPlayerLoadRequests(false);
            setup.SetStageCount(0);
            setup.SetPlayerCount(0);
            GameVOSystem.Instance.EventsHandler.ResetSportsData();
            GameVOSystem.Instance.UnloadBattleItems();
            CloseRun();
            UnloadAssets.UnloadUnusedAssetsAndTriggerGarbageCollection();
        }

        /// <summary>
        /// Leaves only the players in the spawned game for the results view, destroys the agent
        /// recycling pool and stops stage load requests.
        /// </summary>
        public virtual void GetRidOfStageForResults() {
            if(spawnedGame != null) {
                spawnedGame.ClearOutNonPlayersForResultsView();
                spawnedGame.agentrecycling.DestroyCleanup();
            }
            setup.SetStageLoadRequests(false);
        }


        //setup common functions
        protected void SetupInvites() {
            // Any previous tag is cleared before GotInvite is registered again.
            gotInvite = false;
            if(invitesTag != null) {
                invitesTag.Clear();
            }
            invitesTag = InvitesDelegateListener.ActivatePeek(this.gameObject, null, GotInvite);
        }
        /// <summary>
        /// Adapts a parameterless end callback to the EndMode form; a null callback stays null.
        /// </summary>
        public void StartRun(Action onGameStart, Action onGameEnd,bool recordReplay) {
            SetupInvites();
            Action<GameRunner.EndMode> onGameEndFixed = null;
            if(onGameEnd != null) {
                onGameEndFixed = delegate (GameRunner.EndMode mode) { onGameEnd(); };
            }
            StartRun(onGameStart, onGameEndFixed,recordReplay);
        }
        /// <summary>
        /// Destroys any previous game, mode and pause before spawning new ones, then leaves the
        /// runner in Loading. Raising the setup's load requests lets Loading wait for players,
        /// stages and skins.
        /// </summary>
        public virtual void StartRun(Action onGameStart, Action<GameRunner.EndMode> onGameEnd, bool recordReplay) {
            SetupInvites();
            gameStart = onGameStart;
            gameEnd = onGameEnd;

            ui.ClearUI();
            ui.gameObject.SetActive(false);
            pauseInput.ClearFrames();
            replayPlayback = false;

            //spawn in game instance
            this.state = GameRunner.State.Loading;
            setup.SetPlayerLoadRequests(true);
            setup.SetStageLoadRequests(true);
            if (spawnedGame != null) {
                spawnedGame.DestroyCleanUp();
                GameObject.Destroy(spawnedGame.gameObject);
            }
            GameObject gmGo = GameObject.Instantiate(spawnGame.gameObject);
            spawnedGame = gmGo.GetComponent<GameInstance>();

            if(spawnedGame == null) {
                GameObject.Destroy(gmGo);
                Debug.LogError("No GameInstance!");
                return;
            }
            spawnedGame.replay.recordInput = recordReplay;
            spawnedGame.criticalKOs = criticalKOs;

            //setup mode
            spawnedGame.mode = spawnMode.ModeType;

            //setup previously selected settings
            spawnedGame.gpSettings.Copy(gameSettings.settings);
            // Settings and item config are set before PrepareInstance, which receives the seed
            // stored in randomseed.
            spawnedGame.items.itemcfg = itemSettings;
            spawnedGame.PrepareInstance(randomseed);
            
            //spawn in gamemode
            if (mode != null) {
                mode.DestroyCleanUp();
                GameObject.Destroy(mode.gameObject);
                mode = null;
            }
            // Mode and pause are instantiated as children of the spawned game's transform.
            GameObject gmmGo = GameObject.Instantiate(spawnMode.gameObject, spawnedGame.transform);
            mode = gmmGo.GetComponent<GameMode>();

            //spawn in pause if available
            if(spawnedPause != null) {
                spawnedPause.DestroyCleanUp();
                GameObject.Destroy(spawnedPause);
            }
            updatePauseWhenPaused = true;
            if (pausePrefab != null) {
                GameObject gmaGo = GameObject.Instantiate(pausePrefab.gameObject, spawnedGame.transform);
                spawnedPause = gmaGo.GetComponent<GamePause>();
                if (spawnedPause != null) {
                    spawnedPause.Prepare(this);
                }
            }

            spawnedGame.sports.sportsMode = mode.ModeType == GameModeSetup.Mode.Sports;
        }

        /// <summary>
        /// Destroys mode and game, closes and removes the pause menu through ClearUI, and drops
        /// both callbacks, so a later CallGameEndOnce finds no callback.
        /// </summary>
        public virtual void CloseRun() {
            if (mode != null) {
                mode.DestroyCleanUp();
                GameObject.Destroy(mode.gameObject);
                mode = null;
            }
            if (spawnedGame != null) {
                spawnedGame.DestroyCleanUp();
                GameObject.Destroy(spawnedGame.gameObject);
            }
            ClearUI();
            ui.gameObject.SetActive(false);
            this.state = GameRunner.State.Inactive;
            gameStart = null;
            gameEnd = null;
        }

        public void PauseGame() {
            // Only Running becomes Paused here and only Paused becomes Running; unlike
            // ExternalPause, no pause menu, timescale or voice event is touched.
            if(this.state == GameRunner.State.Running) {
                this.state = GameRunner.State.Paused;
            }
        }
        public void UnpauseGame() {
            if(this.state == GameRunner.State.Paused) {
                this.state = GameRunner.State.Running;
            }
        }

        /// <summary>
        /// Stopped has no case in InternalUpdate, so the simulation stops advancing; the results
        /// view uses this.
        /// </summary>
        public void HaltUpdates() {
            this.state = GameRunner.State.Stopped;
        }

        private bool gotInvite;
        private InvitesDelegateListener.Tag invitesTag;
        private void GotInvite() {
            gotInvite = true;
        }

        /// <summary>
        /// Only the callback is guarded: it is cleared after being invoked, so later calls still
        /// mark the game ended and set Ended but do not call it again. A Normal end also raises the
        /// battle-end voice event and plays the finish sound.
        /// </summary>
        protected void CallGameEndOnce(GameRunner.EndMode reason, GameRunner.ErrorMode errorMode = GameRunner.ErrorMode.None) {
            if(reason == GameRunner.EndMode.Normal) {
                GameVOSystem.Instance.EventsHandler.OnBattleEnd();
                GameUISfxSystem.Instance.PlaySound("BattleFinish", false, true);
            }
            TimescalePausing.UnpauseTimescale();
            spawnedGame.gameEnded = true;
            this.state = GameRunner.State.Ended;
            this.Error = errorMode;
            gameEndDT = 1.0f;
            if(gameEnd != null) {
                gameEnd(reason);
            }
            gameEnd = null;
        }

        /// <summary>
        /// One full step: control flag from the mode, one game frame, environment FX, mode update,
        /// end check, then UI.
        /// </summary>
        public virtual void RunGameFrame() {
            spawnedGame.allowControl = mode.AllowControl;
            spawnedGame.DoFrame(1.0f);
            EnvironmentFXSystem.UpdateEnvironmentFX();
            mode.UpdateMode(this, spawnedGame);
            
            if (mode.Done(this, spawnedGame)) {
                CallGameEndOnce(GameRunner.EndMode.Normal, GameRunner.ErrorMode.None);
            }

            ui.UpdateUI();
          
        }

        //dont draw stuff game updates except for when we know we end and want to fast forward to the end
        private bool FastForwardGameFrame()
        {
            // Same step as RunGameFrame without environment FX or UI; it returns true when the
            // mode is done, so the caller stops fast-forwarding.
            spawnedGame.allowControl = mode.AllowControl;
            spawnedGame.DoFrame(1.0f);
            mode.UpdateMode(this, spawnedGame);

            if (mode.Done(this, spawnedGame))
            {
                CallGameEndOnce(GameRunner.EndMode.Normal, GameRunner.ErrorMode.None);
                return true;
            }
            return false;
         
        }

        /// <summary>
        /// Advances one frame for frame stepping, with no end check and no UI update.
        /// </summary>
        public void RunGameFrameTrainingFrameStep() {
            spawnedGame.allowControl = mode.AllowControl;
            spawnedGame.DoFrame(1.0f);
            mode.UpdateMode(this, spawnedGame);
        }

        public void EndGame(GameRunner.EndMode reason, GameRunner.ErrorMode errorMode = GameRunner.ErrorMode.None) {
            CallGameEndOnce(reason, errorMode);
        }

        /// <summary>
        /// Called by Update once per fixed step; each case does its work and moves to at most one
        /// other state.
        /// </summary>
        protected virtual void InternalUpdate() {
            switch (state) {
                case GameRunner.State.Loading:
                    //wait until all players have loaded, then proceed
                    if(setup.PlayersLoaded && setup.StagesLoaded && setup.SkinsLoaded) {
                        // All three load flags must be set; with no mode, the runner parks in
                        // Paused instead of preparing.
                        if (mode != null) {
                            state = GameRunner.State.Prepare;
                        }
                        else {
                            Debug.LogError("No mode attached to GameRunner!");
                            this.state = GameRunner.State.Paused;
                        }
                    }
                    break;
                case GameRunner.State.Prepare:
                    // Prefabs are registered for recycling, with their UIDs set up, before the
                    // mode starts.
                    PrepareAgentRecycling(spawnedGame.agentrecycling);

                    mode.startTimer = 290;
                    mode.StartMode(this, spawnedGame);
                    
                    replayPlayback = mode.PlayerIsReplay;

                    ui.gameObject.SetActive(!hideUI);
                    spawnedGame.DoCopyAgents();
                    spawnedGame.SnapCamera();
                    ui.UpdateUI();
                    state = GameRunner.State.PrepareWait;
                    break;
                case GameRunner.State.PrepareWait:
                    // Waits here until the agents report loaded; only then is the start callback
                    // fired and GameReady set.
                    if (spawnedGame.AgentsLoadedReady()) {
                        if(gameStart != null) { gameStart(); }
                        state = GameRunner.State.Running;
                        GameReady = true;
                    }
                    break;
                case GameRunner.State.Running:
                    {
                        //Run normal running frame update
                        Controllers.PollMenuWithEverything(ref pauseInput);
                        // Start pauses only if the mode allows it. In replay playback, holding
                        // Opt0 runs up to 5 undrawn frames per step, stopping early at the end,
                        // and refreshes the UI once. Otherwise a normal frame runs.
                        if (mode.AllowPause && Controllers.MenuStart(pauseInput.GetBuffer())) {
                            if(spawnedPause != null) { spawnedPause.OpenPause(this); }
                            state = GameRunner.State.Paused;
                            TimescalePausing.PauseTimescale();
                            GameVOSystem.Instance.EventsHandler.OnGamePaused();
                        }
                        else if (replayPlayback && Controllers.MenuOpt0Hold(pauseInput.GetBuffer())) {
                            for (int i = 0; i < 5; ++i) {
                                if(FastForwardGameFrame()) {
                                    break;
                                }
                            }
                            ui.UpdateUI();
                        }
                        else {
                            RunGameFrame();
                        }
                        // Checked after the frame, so MenuNo cancels a replay on normal and
                        // fast-forward steps alike.
                        if (replayPlayback && Controllers.MenuNo(pauseInput.GetBuffer())) {
                            EndGame(GameRunner.EndMode.Cancel, GameRunner.ErrorMode.None);
                        }
                    }
                    break;
                case GameRunner.State.Paused:
                    {
                        Controllers.PollMenuWithEverything(ref pauseInput);
                        // Start closes the pause menu unless it blocks the button; otherwise the
                        // menu updates and may close itself, which also resumes. The state check
                        // guards against UpdatePause having already left Paused.
                        if (updatePauseWhenPaused) {
                            if (spawnedPause != null) {
                                if(spawnedPause.BlockPauseButton()==false && Controllers.MenuStart(pauseInput.GetBuffer())) {
                                    spawnedPause.ClosePause(this);
                                    state = GameRunner.State.Running;
                                    TimescalePausing.UnpauseTimescale();
                                    GameVOSystem.Instance.EventsHandler.OnGameResumed();
                                } else {
                                    spawnedPause.UpdatePause(this);
                                    if (state == GameRunner.State.Paused && spawnedPause.Closed()) {
                                        state = GameRunner.State.Running;
                                        TimescalePausing.UnpauseTimescale();
                                        GameVOSystem.Instance.EventsHandler.OnGameResumed();
                                    }
                                }
                            }
                            else {
                                if (Controllers.MenuStart(pauseInput.GetBuffer())) {
                                    if(spawnedPause != null) { spawnedPause.ClosePause(this); }
                                    state = GameRunner.State.Running;
                                    TimescalePausing.UnpauseTimescale();
                                    GameVOSystem.Instance.EventsHandler.OnGameResumed();
                                }
                            }
                        }
                        else {
                            ui.UpdateUI();
                        }
                    }
                    break;
                case GameRunner.State.Ended:
                    {
                        // Players lose control while the game keeps running with a shrinking step:
                        // 1, 0.95, 0.9025, and about 0.36 after 20 steps.
                        spawnedGame.allowControl = false;
                        spawnedGame.DoFrame(gameEndDT);
                        gameEndDT *= 0.95f;
                        ui.UpdateUI();
                    }
                    break;


            }
        }

        protected void Update() {
            //quit game while running for invite
            if(gotInvite && state != State.Loading && state != State.Prepare) {
                // An invite that arrives during Loading or Prepare stays pending and cancels the
                // game once a later state is reached.
                Debug.Log("GameRunner got invite; cancel game");
                EndGame(GameRunner.EndMode.Cancel, GameRunner.ErrorMode.None);
                gotInvite = false;
            }

            // Measures real time between Update calls; the stopwatch restarts right after it is
            // read.
            timer.Stop();
            double dt = timer.Elapsed.TotalSeconds;
            
            timePassed += dt;

            timer.Reset();
            timer.Start();

            // Offline, up to 2 fixed steps run per Update to catch up; online, only 1. A step runs
            // once timePassed exceeds 95% of a frame. Example: 0.035 s gives steps at 0.035 and
            // about 0.0183, leaving about 0.0017.
            int limit = IsOnline ? 1 : 2;

            while(timePassed > 0.95*frameTime) {
                if(limit-- <= 0) { break; }
                InternalUpdate();
                timePassed -= frameTime;
            }
            

            
            // Time beyond one frame is dropped rather than carried, and the negative remainder
            // that the 95% threshold can leave is cleared.
            if(timePassed < 0 || timePassed > frameTime) {
                timePassed = 0;
            }
        }

        /// <summary>
        /// The object is added to the UI before Prepare receives this runner and the current
        /// spawned game.
        /// </summary>
        public virtual GameUIObject AddUI(GameUIObject spawn) {
            GameUIObject ret = Instantiate<GameUIObject>(spawn);
            ui.AddUIObject(ret);
            ret.Prepare(this, spawnedGame);
            return ret;
        }

        public Camera GetUICam() {
            return ui.UICAM;
        }

        /// <summary>
        /// Also closes and destroys the pause menu, so CloseRun leaves no pause instance behind.
        /// </summary>
        public void ClearUI() {
            if(spawnedPause != null) {
                spawnedPause.ClosePause(this);
                spawnedPause.DestroyCleanUp();
                GameObject.Destroy(spawnedPause.gameObject);
            }
            ui.ClearUI();
        }


        /// <summary>
        /// Gathers every prefab the match can spawn and registers each under its game UID in rec
        /// and, when given, in secondrec. Sources are active players' agents, stage 0's agent, the
        /// ball for Sports mode and active items from the spawnGame prefab's item metadata.
        /// </summary>
        protected void PrepareAgentRecycling(GameAgentRecycling rec, GameAgentRecycling secondrec = null) {
            List<GameAgent> units = new List<GameAgent>();
            
            int count;
            //players
            for (int i = 0; i < setup.PlayerCount; ++i) {
                if (setup.TryGetPlayer(i, out GameSetup.PlayerSetting ps) && ps.active && AgentLoading.TryGetAgent(ps.agentId, out GameAgent agent)) {
                    if (!units.Contains(agent)) { units.Add(agent); }
                }
            }

            //area
            if (setup.TryGetStage(0, out GameSetup.StageSetting ss) && AgentLoading.TryGetAgent(ss.agentId, out GameAgent sagent)) {
                if (!units.Contains(sagent)) { units.Add(sagent); }
            }

            if (mode.ModeType == GameModeSetup.Mode.Sports) {
                switch ((mode as GameModeSports).ball) {
                    case GameModeSports.Ball.Medicine:
                        units.Add(spawnedGame.sports.medicineBall);
                        break;
                    case GameModeSports.Ball.Dodge:
                        units.Add(spawnedGame.sports.dodgeBall);
                        break;
                    case GameModeSports.Ball.Basket:
                        units.Add(spawnedGame.sports.basketBall);
                        break;
                    case GameModeSports.Ball.Rugby:
                        units.Add(spawnedGame.sports.rugbyBall);
                        break;
                    case GameModeSports.Ball.Soccer:
                    default:
                        units.Add(spawnedGame.sports.soccerBall);
                        break;
                }
            }

            //items
            ItemMetaData im = spawnGame.items.itemMeta;
            for (int i = 0; i < im.items.Length; ++i) {
                if(im.items[i].active && !units.Contains(im.items[i].agent)) {
                    units.Add(im.items[i].agent);
                }
            }

            // count grows as agents are appended, so their own spawn banks are walked too: a
            // player that spawns a projectile, which spawns an explosion, registers all three. The
            // Contains check adds each bank agent only once.
            count = units.Count;
            for (int i = 0; i < count; ++i) {
                GameAgentBankBank agb = units[i].spawnAgents;
                for (int j = 0; j < agb.banks.Length; ++j) {
                    GameAgentBank agbb = agb.banks[j].bank;
                    for (int k = 0; k < agbb.ags.Length; ++k) {
                        GameAgent uagent = agbb.ags[k].ga;
                        if (!units.Contains(uagent)) {
                            units.Add(uagent);
                            ++count;
                        }
                    }
                }
            }

            for (int i = 0; i < count; ++i) {
                GameAgent agent = units[i];
                // The UID is set up before it is read for registration.
                agent.SetupGameUID();
                uint uid = agent.GameUID;
                rec.RegisterPrefab(uid, agent);
                if (secondrec != null) {
                    secondrec.RegisterPrefab(uid, agent);
                }
            }
        }

        /// <summary>
        /// Sets the state without checking the current one, unlike PauseGame and UnpauseGame, and
        /// also handles the pause menu, the timescale and the voice events.
        /// </summary>
        public void ExternalPause(bool pause) {
            if (pause) {
                if (spawnedPause != null) { spawnedPause.OpenPause(this); }
                state = GameRunner.State.Paused;
                TimescalePausing.PauseTimescale();
                GameVOSystem.Instance.EventsHandler.OnGamePaused();
                return;
            }
            // Unpausing closes the pause menu only when one was spawned.
            if (spawnedPause != null) { spawnedPause.ClosePause(this); }
            state = GameRunner.State.Running;
            TimescalePausing.UnpauseTimescale();
            GameVOSystem.Instance.EventsHandler.OnGameResumed();
        }


    }
}
