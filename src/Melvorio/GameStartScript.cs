/*
 * Starts matches from the menu flow and turns their end into results, achievements and screen
 * changes. A caller picks a start method: local, local behind a load screen, or online with remote
 * input. Each calls Prepare, which fills the mode setup, the four reused player setups and the
 * replay record before the chosen runner starts with GameStart and GameEnd callbacks. GameEnd
 * sends a normal finish through a delayed results routine and any other end mode through a pause
 * routine. When gameEvents is set, it receives the result in place of the built-in screen
 * switching. loadJobTag links the load screen to GameStart, which resolves it once play begins.
 */
using Quatevik.Async;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melvorio
{
    //This class is used to start the game from either:
    // 1. The play button in the main menu
    // 2. In game rematch (the results screen -> rematch button when playing a local game)
    public class GameStartScript : MonoBehaviour
    {
        public GameRunner runner;
        public OnlineGameRunner onlineRunner;
        public GameModeSetup modesetup;
        public GameModeSetup.ModeConfig modeConfigDefault;
        public GameResultsRunner results;
        public GameMetaData gmd;
        public MenuSystem menusys;
        public MenuSharedState menushared;
        public GameUIObject[] spawnUIarr;
        public GameUIObject spawnTrainingModeUI;
        public GameUIObject spawnGameEndUI; //UI added when a game ends normally
        public GameObject menuBG;
        public UIColorsData uiColors;

        /// <summary>
        /// The one-argument overload colours by slot only; the other also takes the team and
        /// whether teams are on, and Prepare uses that one for each active slot.
        /// </summary>
        public Color SlotColor(int player) => uiColors.GetSlotColor(player);
        public Color SlotColor(int player, int team, bool teamsActive) => uiColors.GetSlotColor(player, team, teamsActive);

        /// <summary>
        /// Bundles what Prepare needs besides stage and players; a seed of 0 and no replay
        /// recording are the defaults.
        /// </summary>
        public struct Config
        {
            public GameModeSetup.ModeConfig mode;
            public GameModeSetup.ItemConfig items;
            public int randomseed;
            public bool recordReplay;

            public Config(
                GameModeSetup.ModeConfig mode,
                GameModeSetup.ItemConfig items,
                int randomseed = 0,
                bool recordReplay = false)
            {
                this.mode = mode;
                this.items = items;
                this.randomseed = randomseed;
                this.recordReplay = recordReplay;
            }

        }
        /// <summary>
        /// Four slots that live as long as this component and are overwritten by each Prepare, so
        /// they also bound how many players reach the setups and the replay record.
        /// </summary>
        SetUpGame.PlayerSetup[] playersetups = new SetUpGame.PlayerSetup[] {
            NewSetup(0),
            NewSetup(1),
            NewSetup(0),
            NewSetup(1),
        };
        /// <summary>
        /// Set by every Prepare, so a start without events clears the previous handler; when null,
        /// the end routines switch screens themselves.
        /// </summary>
        IGameEvents gameEvents;
        /// <summary>
        /// Only StartGameLoadScreen sets this, and GameStart resolves it and sets it back to null,
        /// so direct starts find it null.
        /// </summary>
        JobTag loadJobTag;

        private static SetUpGame.PlayerSetup NewSetup(int idx) => new SetUpGame.PlayerSetup(idx, new SetUpGame.Character());

        private void SetStage(GameSetup gs, GameSetup.StageData stage)
        {
            gs.ActivateStages(new GameSetup.StageData[] { stage });
        }

        private void SetPlayers(GameSetup gs, GameModeSetup.ModeConfig mode, GameSetup.PlayerData[] players)
        {
            gs.ActivatePlayers(mode, players);
        }

        /// <summary>
        /// Puts one game's settings into the shared mode setup, the given runner, the player setups
        /// and the replay record. It must run before DoStart, because the runner is set up here and
        /// StartRun comes after.
        /// </summary>
        private void Prepare(Config cfg, GameSetup.StageData stage, GameSetup.PlayerData[] players, GameRunner gameRunner, IGameEvents events = null)
        {
            gameEvents = events;
            var gs = gameRunner.Setup;

            modesetup.modeCfg = cfg.mode;
            // Stock becomes timed stock when a time is given; Timed with no positive time becomes
            // Endless. Only modesetup's copy is adjusted, while SetPlayers and the replay record
            // get cfg.mode as passed.
            if (cfg.mode.mode == GameModeSetup.Mode.Stock)
                modesetup.modeCfg.timedStock = cfg.mode.timeFrames > 0;
            else if (cfg.mode.mode == GameModeSetup.Mode.Timed && cfg.mode.timeFrames <= 0)
                modesetup.modeCfg.mode = GameModeSetup.Mode.Endless; //if time is <= 0 in timed finish in endless
            modesetup.itemCfg = cfg.items;

            SetStage(gs, stage);

            SetPlayers(gs, cfg.mode, players);

            // The stage record is read, changed and assigned back, so the new id is kept even if
            // the field holds a value type.
            var stageSetup = GameReplay.replayData.stage;
            stageSetup.StageID = stage.stage.id;
            GameReplay.replayData.stage = stageSetup;

            // sc counts active players for the rollback choice; hasLocalController becomes true
            // once any active slot has a non-null controller that is not online.
            var sc = 0;
            bool hasLocalController = false;
            for (int i = 0; i < playersetups.Length; i++)
            {
                // The online name is cleared for every slot first, so names from an earlier online
                // game do not stay on slots that are now local or empty.
                GameReplay.replayData.onlineNames[i] = string.Empty;
                var pdata = GameReplay.replayData.players[i];
                var setup = playersetups[i];
                // Slots past the number of given players are marked inactive in both the setup and
                // the replay record.
                if (i < players.Length)
                {
                    var plyr = players[i];
                    sc++;
                    setup.active = true;
                    setup.ctrl = plyr.controller;
                    if (setup.ctrl != null && setup.ctrl.type != GameController.ctrlType.Online)
                    {
                        hasLocalController = true;
                    }

                    setup.skin = plyr.skinIndex;
                    setup.color = plyr.colorIndex;
                    setup.slotColor = SlotColor(i, plyr.team, cfg.mode.teams);
                    if (setup.selCharacter == null)
                    {
                        setup.selCharacter = new SetUpGame.Character();
                    }
                    setup.selCharacter.cmd = plyr.charMeta;
                    pdata.active = true;
                    pdata.CharacterID = setup.selCharacter.cmd.id;
                    // The skin id comes from the character's skin list at the chosen skin index,
                    // so that index must be in range for the character.
                    pdata.SkinID = setup.selCharacter.cmd.skins[setup.skin].id;
                    pdata.color = (byte)plyr.colorIndex;
                    pdata.cpu = plyr.controller.type == GameController.ctrlType.CPU;
                    pdata.cpulevel = pdata.cpu ? (byte)(plyr.controller as ComputerController).skillLevel : (byte)0;
                    // With teams off each player gets its slot index as team, so slot 2 is team 2
                    // and every player stands alone.
                    pdata.team = cfg.mode.teams ? (byte)plyr.team : (byte)i;

                    if (gameRunner.IsOnline)
                    {
                        GameReplay.replayData.onlineNames[i] = plyr.extData.Name;
                    }
                }
                else
                {
                    setup.active = false;
                    pdata.active = false;
                }
                GameReplay.replayData.players[i] = pdata;
            }

            GameMusicSystem gc;
            if (GameMusicSystem.TryGetInstance(out gc))
            {
                // If the stage has already loaded, the stage music starts now; otherwise the id is
                // stored for the music system to use later.
                if (gc.stageLoadFinished)
                    gc.StartMusic(stage.stage.musicIdDefault);
                else
                    gc.stageMusic = stage.stage.musicIdDefault;
            }

            // Replay metadata is only written when recording, but stage and player data above are
            // written to the replay record every time.
            if (cfg.recordReplay)
            {
                GameReplay.replayData.gameVersion = 2010;
                GameReplay.replayData.randomseed = cfg.randomseed;
                GameReplay.replayData.itemCfg = cfg.items;
                GameReplay.replayData.modeCfg = cfg.mode;
                GameReplay.replayData.online = gameRunner.IsOnline;
                GameReplay.replayData.ConfigInputChannels();
            }

            if (gameRunner.IsOnline)
            {
                // Rollback settings depend on the player count and local controllers found in the
                // loop above, so this call has to come after it.
                SelectRollbackSettings(gameRunner as OnlineGameRunner, cfg, sc, hasLocalController);
            }

            // The runner gets the mode setup and the seed last, after all the mode, stage and
            // player data are in place.
            modesetup.SetupRunner(gameRunner);
            gameRunner.randomseed = cfg.randomseed;

            // Stores this script in the shared menu state on every start.
            menushared.StoreGameStartScript(this);
        }

        /// <summary>
        /// Picks the rollback mode and frame cap for an online match from the local controllers,
        /// the platform, the player count and the item frequency.
        /// </summary>
        private void SelectRollbackSettings(OnlineGameRunner gr, GameStartScript.Config cfg, int playerCount, bool hasLocalController)
        {
            // With no local controller among the active players, rollbacks are turned off and the
            // cap is set to 3.
            if (!hasLocalController)
            {
                gr.enableRollbacks = false;
                gr.rollbackMaxFrames = 3;
                return;
            }

            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.GameCoreXboxSeries:
                case RuntimePlatform.PS5:
                    gr.enableRollbacks = true;
                    gr.rollbackMaxFrames = 6;
                    break;

                // On these platforms rollbacks are only on for a two-player match with item
                // frequency 0. For example, three players, or two with items on, get rollbacks off
                // and a cap of 3.
                case RuntimePlatform.PS4:
                case RuntimePlatform.XboxOne:
                case RuntimePlatform.Switch:
                case RuntimePlatform.GameCoreXboxOne:
                    if (playerCount == 2 && cfg.items.frequency == 0)
                    {
                        gr.enableRollbacks = true;
                        gr.rollbackMaxFrames = 6;
                    }
                    else
                    {
                        gr.enableRollbacks = false;
                        gr.rollbackMaxFrames = 3;
                    }
                    break;

                // These platforms, and any platform not listed, leave the runner's current
                // rollback settings as they are.
                case RuntimePlatform.Lumin:
                case RuntimePlatform.Stadia:
                case RuntimePlatform.CloudRendering:
                    break;
            }
        }

        /// <summary>
        /// The lambdas capture the runner that started the match, so GameStart and GameEnd act on
        /// that runner, local or online.
        /// </summary>
        private void DoStart(GameRunner currRunner, bool recordReplay)
        {
            currRunner.StartRun(() => GameStart(currRunner), (res) => GameEnd(currRunner, res), recordReplay);
        }

        public void StartGame(Config cfg, GameSetup.StageData stage, GameSetup.PlayerData[] players, IGameEvents events = null)
        {
            Prepare(cfg, stage, players, runner, events);
            DoStart(runner, cfg.recordReplay);
        }

        public void StartGameLoadScreen(Config cfg, GameSetup.StageData stage, GameSetup.PlayerData[] players, IGameEvents events = null)
        {
            // A new tag per load; the load screen asks for its job through a lambda that reads the
            // field when it runs, and the game starts once the load screen's promise completes.
            loadJobTag = new JobTag();
            LoadScreen.Show(menusys, () => loadJobTag.Job, players)
                .Then(() =>
                {
                    StartGame(cfg, stage, players, events);
                });
        }

        public void StartOnlineGame(Config cfg, GameSetup.StageData stage, GameSetup.PlayerData[] players, OnlineRemoteInput remoteInput, IGameEvents events = null)
        {
            // The online runner is given its match flags, local player mask and rankings from the
            // remote input after Prepare and before SetupOnline and the start.
            Prepare(cfg, stage, players, onlineRunner, events);
            onlineRunner.IsOnlineQuickMatch = menushared.inOnlineQuickPlay;
            onlineRunner.IsOnlineCompetetiveMatch = remoteInput.IsCompetetiveLobby();
            onlineRunner.OnlineLocalPlayerMask = remoteInput.GetLocalPlayerMask();
            onlineRunner.OnlineCompetetiveRankings = remoteInput.GetCompetetiveRankings();
            onlineRunner.SetupOnline(remoteInput, players.Length);
            DoStart(onlineRunner, cfg.recordReplay);
        }

        // Start game from main menu with the selected players and stage
        public void StartGame(MenuSystem.UpdContext upd)
        {
            // Builds player data from the active menu slots in slot order. This is also how a
            // rematch runs, since it reads the same shared state again.
            var sys = runner.Setup;

            List<GameSetup.PlayerData> pd = new List<GameSetup.PlayerData>();
            foreach (var p in upd.sharedState.RetrievePlayerSetup())
            {
                if (p.active)
                {
                    // A slot marked CPU, or one without a controller, gets a CPU controller keyed
                    // by pd.Count, which is the index the player will have in the built list.
                    GameController plrController = (p.cpu || p.ctrl == null) ?
                        ComputerController.GetCPUCtrl(pd.Count, p.cpuLevel) :
                        p.ctrl;

                    pd.Add(new GameSetup.PlayerData(
                        plrController,
                        p.selCharacter.cmd,
                        p.skin,
                        p.color,
                        p.team,
                        null));
                }
            }

            // Range with int bounds leaves out the upper bound, so the seed lies from 1 to 109998.
            // For example, a roll of 500 on frame 12345 gives 500 + 2345 = 2845.
            int randomSeed = UnityEngine.Random.Range(1, 100000) + Time.frameCount % 10000;
            // Menu starts always go through the load screen, always record a replay, and pass no
            // events handler.
            StartGameLoadScreen(
                new Config(
                    modesetup.modeCfg,
                    modesetup.itemCfg,
                    randomSeed,
                    true),
                new GameSetup.StageData(upd.sharedState.RetrieveStageSelection().stageSettings),
                pd.ToArray());
        }

        /// <summary>
        /// Called by the runner when play begins. It finishes a pending load job, hides the menu,
        /// records the running runner, then adds the in-game UI.
        /// </summary>
        private void GameStart(GameRunner currentRunner)
        {
            // The tag is cleared before it is resolved, so a later direct start does not resolve
            // the same job again.
            JobTag tag = loadJobTag;
            loadJobTag = null;
            if (tag != null)
            {
                tag.Resolve();
            }

            menusys.Hide();
            menusys.sharedState.isIngame = true;
            menusys.sharedState.runner = currentRunner;

            // Arcade battles get none of the spawned UI; other modes get the full set, and
            // Training also gets its own UI when one is assigned.
            if (this.menushared.retrieveCharacterSelectMode() != CharacterSelectScreen.Mode.ArcadeBattle)
            {
                for (int i = 0; i < spawnUIarr.Length; i++)
                    currentRunner.AddUI(spawnUIarr[i]);

                if (this.menushared.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.Training && spawnTrainingModeUI != null)
                    currentRunner.AddUI(spawnTrainingModeUI);
            }

            if (gameEvents != null)
            {
                gameEvents.GameStarted(currentRunner);
            }
        }

        //This is called to prepare the end results of a game:
        private void GameEnd(GameRunner currentRunner, GameRunner.EndMode endMode)
        {
            // Music stops and the game UI is cleared for every end mode before the two paths
            // split.
            GameMusicSystem gc;
            if (GameMusicSystem.TryGetInstance(out gc))
                gc.StopMusic();

            currentRunner.ClearUI();
            menusys.sharedState.isIngame = false;

            // A normal finish keeps the stage and shows the end UI while EndGameRoutine waits. Any
            // other end mode removes the stage and clears the runner at once, then shows the menu.
            if (endMode == GameRunner.EndMode.Normal)
            {
                currentRunner.AddUI(spawnGameEndUI);

                StartCoroutine(EndGameRoutine(currentRunner, endMode));
            }
            else
            {
                currentRunner.GetRidOfStageForResults();
                currentRunner.ClearRunner();
                menusys.Pause(false);
                menusys.Show();
                StartCoroutine(PauseRoutine(currentRunner, endMode));
            }
        }

        /// <summary>
        /// Unloads unused assets and waits one second, then passes a CancelResults to gameEvents if
        /// one is set. Otherwise it switches screen by end mode, and any mode other than main menu
        /// or arcade goes to character select.
        /// </summary>
        private IEnumerator PauseRoutine(GameRunner currentRunner, GameRunner.EndMode endMode)
        {
            yield return Resources.UnloadUnusedAssets();
            yield return new WaitForSeconds(1.0f);

            if (gameEvents != null)
            {
                gameEvents.GameEnded(new CancelResults(currentRunner, endMode));
            }
            else if(endMode == GameRunner.EndMode.ToMainMenu)
            {
                menusys.RequestSwitchScreen("mainmenu", null, true, false);
            }
            else if(endMode == GameRunner.EndMode.ToArcade)
            {
                menusys.RequestSwitchScreen("arcade", null, true, true);
            }
            else
            {
                menusys.RequestSwitchScreen("charselect", null, true, true);
            }
        }

        public void GoToScreen(string screen)
        {
            StartCoroutine(GoToScreenRoutine(screen));
        }

        /// <summary>
        /// Removes the stage of the runner field on the script held in shared state, frees unused
        /// assets and waits one second before switching to the named screen.
        /// </summary>
        private IEnumerator GoToScreenRoutine(string screen)
        {
            menusys.sharedState.gameStartScript.runner.GetRidOfStageForResults();

            yield return Resources.UnloadUnusedAssets();
            yield return new WaitForSeconds(1.0f);

            menusys.RequestSwitchScreen(screen, null, true, false);
        }

        /// <summary>
        /// Gives the end UI two seconds, then builds the results, records achievements and shows
        /// the menu. The results go to gameEvents or to the built-in results screen.
        /// </summary>
        private IEnumerator EndGameRoutine(GameRunner currentRunner, GameRunner.EndMode endMode)
        {
            yield return new WaitForSeconds(2.0f);

            currentRunner.ClearUI();

            menusys.sharedState.runner = currentRunner;
            // Game results are worked out here, after the two-second wait, from the runner's final
            // state and the adjusted mode settings in modesetup.
            var gameResult = new NormalResults(
                currentRunner,
                results,
                menusys,
                new GameResults(
                    currentRunner,
                    currentRunner.ResultsCalcGame(),
                    modesetup.modeCfg,
                    currentRunner.IsOnline,
                    currentRunner.IsOnlineQuickMatch,
                    currentRunner.IsOnlineCompetetiveMatch,
                    currentRunner.OnlineLocalPlayerMask,
                    currentRunner.OnlineCompetetiveRankings)
            );
            CalculateBattleAchievements(gameResult);

            menusys.Pause(false);
            menusys.Show();
            // Arcade battles skip the transition played here for other modes.
            if(menusys.sharedState.retrieveCharacterSelectMode() != CharacterSelectScreen.Mode.ArcadeBattle)
                menusys.PlaySlimeOutTransition();

            if (gameEvents != null)
            {
                gameEvents.GameEnded(gameResult);
            }
            else
            {
                // The callback handles three return modes. Going to the menu and character select
                // change screens, and a rematch starts a new game from the current shared menu
                // state; any other mode does nothing here.
                gameResult.DisplayResults(
                    ResultsMode.Normal,
                    (ResultsReturnValue value) =>
                    {
                        if (value.mode == ResultsReturnMode.GoToMenu)
                        {
                            menusys.RequestSwitchScreen("mainmenu", null, true, false);
                        }
                        else if (value.mode == ResultsReturnMode.Rematch)
                        {
                            StartGame(new MenuSystem.UpdContext(menusys, menusys.sharedState));
                        }
                        else if (value.mode == ResultsReturnMode.SelectCharacter)
                        {
                            menusys.RequestSwitchScreen("charselect", null, true, true);
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Only normal finishes outside arcade battles count, and in that case the results are
        /// always committed at the end, even when nothing was recorded.
        /// </summary>
        private void CalculateBattleAchievements(NormalResults r)
        {
            if (r.EndMode == GameRunner.EndMode.Normal && menusys.sharedState.retrieveCharacterSelectMode() != CharacterSelectScreen.Mode.ArcadeBattle)
            {
                Debug.Log("Calculating battle achievements");
                if (r.FullResults.online)
                {
                    // calculate online achievements
                    var players = r.FullResults.players;
                    int localPlayers = 0;
                    int localVictories = 0;
                    int deaths = 0;
                    // Ratings start at 0 and only rise, so a side whose players all have no
                    // positive rating stays at 0.
                    long highestLocalPlayerRating = 0;
                    long highestOpponentPlayerRating = 0;
                    for (int i = 0; i < players.Length; ++i)
                    {
                        var plyr = players[i];
                        if (plyr.active)
                        {
                            if (plyr.localOnlinePlayer)
                            {
                                localPlayers++;
                                // Deaths add knockouts and self-destructs over all local players,
                                // so one fall by any local player rules out the no-death award.
                                deaths += r.FullResults.stats[i].KOd + r.FullResults.stats[i].selfDestructs;
                                if (!r.FullResults.draw && plyr.place == 1)
                                {
                                    localVictories++;
                                }
                                if(plyr.competetiveOnlineRating > highestLocalPlayerRating)
                                {
                                    highestLocalPlayerRating = plyr.competetiveOnlineRating;
                                }
                            }
                            else if(plyr.competetiveOnlineRating > highestOpponentPlayerRating)
                            {
                                highestOpponentPlayerRating = plyr.competetiveOnlineRating;
                            }
                        }
                    }

                    if (localPlayers > 0)
                    {
                        if (r.FullResults.quickmatch)
                        {
                            AchievementTracking.AddOnlineMatchPlayed();
                        }

                        // A higher-ranked win needs a competitive match, at least one local win
                        // and the best opponent rated above the best local player. For example,
                        // local 1200 against opponent 1500 counts, and equal ratings do not.
                        if(r.FullResults.competetive && localVictories > 0 && highestLocalPlayerRating < highestOpponentPlayerRating)
                        {
                            AchievementTracking.DefeatedHigherRankingOpponentOnline();
                        }

                        if (localVictories > 0 && deaths == 0)
                        {
                            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.onlineNoDeathVictory);
                        }
                    }
                }
                else
                {
                    // calculate local achievements
                    switch (r.FullResults.mode.mode)
                    {
                        // Only these four modes record local achievements; any other mode skips to
                        // the commit.
                        case GameModeSetup.Mode.Endless:
                        case GameModeSetup.Mode.Stock:
                        case GameModeSetup.Mode.Timed:
                        case GameModeSetup.Mode.Sports:
                            // record characters player
                            var players = r.FullResults.players;
                            bool playerWin = false;
                            int localPlayers = 0;
                            int cpuPlayers = 0;
                            // Starts at 9 and drops to the weakest CPU's skill, so it stays 9 only
                            // when there are no CPUs or all of them are at skill 9.
                            int lowestPlayerCpuLevel = 9;
                            var playerTeams = new HashSet<int>();
                            var cpuTeams = new HashSet<int>();
                            for (int i = 0; i < players.Length; ++i)
                            {
                                if (players[i].active)
                                {
                                    if(!players[i].cpu)
                                    {
                                        if(players[i].place == 1)
                                        {
                                            playerWin = true;
                                        }
                                        AchievementTracking.PlayedCharacterInLocalBattle(players[i].characterId, gmd);
                                        localPlayers++;
                                        playerTeams.Add(players[i].team);
                                    }
                                    else
                                    {
                                        cpuPlayers++;
                                        if(players[i].cpuskill < lowestPlayerCpuLevel)
                                        {
                                            lowestPlayerCpuLevel = players[i].cpuskill;
                                        }
                                        cpuTeams.Add(players[i].team);
                                    }
                                }
                            }
                            if(localPlayers > 0)
                            {
                                AchievementTracking.AddLocalMatchPlayed();
                            }

                            // A level-9 win needs one human in first place, no draw and every CPU
                            // at skill 9. Bigger wins also award the smaller ones. For example,
                            // one human beating two level-9 CPUs on one team awards both vs2 and
                            // vs1.
                            if(playerWin && localPlayers == 1 && !r.FullResults.draw && lowestPlayerCpuLevel == 9)
                            {
                                if(cpuPlayers == 1)
                                {
                                    AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.defeatLevel9vs1);
                                }
                                if(cpuPlayers == 2 && cpuTeams.Count == 1)
                                {
                                    AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.defeatLevel9vs2);
                                    AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.defeatLevel9vs1);
                                }
                                if(cpuPlayers == 3 && cpuTeams.Count == 1)
                                {
                                    AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.defeatLevel9vs3);
                                    AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.defeatLevel9vs2);
                                    AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.defeatLevel9vs1);
                                }
                            }

                            // Sports crush achievements need one player team against one CPU team
                            // and a score lead above nine.
                            if (playerWin 
                                && r.FullResults.mode.mode == GameModeSetup.Mode.Sports 
                                && playerTeams.Count == 1 
                                && cpuTeams.Count == 1
                                && r.FullResults.sportsScoreLead > 9)
                            {
                                switch(r.FullResults.mode.sportsBallType)
                                {
                                    case GameModeSports.Ball.Soccer:
                                        AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushSoccer);
                                        break;
                                    case GameModeSports.Ball.Basket:
                                        AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushBasket);
                                        break;
                                    case GameModeSports.Ball.Rugby:
                                        AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushRugby);
                                        break;
                                    case GameModeSports.Ball.Medicine:
                                        AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushMedicine);
                                        break;
                                    case GameModeSports.Ball.Dodge:
                                        AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushDodge);
                                        break;
                                }
                            }
                            break;
                    }
                }
                AchievementTracking.CommitAchievements();
            }
        }

        /// <summary>
        /// Sets the loading text on the first text component under the menu background and under
        /// the loading canvas.
        /// </summary>
        public void UpdateLoadLocalization()
        {
            menuBG.GetComponentInChildren<TMP_Text>().text = Localization.loading;
            menusys.loadingCanvas.GetComponentInChildren<TMP_Text>().text = Localization.loading;
        }


        /// <summary>
        /// The result for games that end without a normal finish. It has no full results, no winner
        /// (-1), and display reports Quit at once without showing anything.
        /// </summary>
        private class CancelResults: IGameResult
        {
            public CancelResults(GameRunner runner, GameRunner.EndMode mode) {
                Runner = runner;
                EndMode = mode;
                Error = runner.Error;
            }

            public GameRunner Runner { get; private set;  }

            public GameRunner.EndMode EndMode { get; private set;  }
            public GameRunner.ErrorMode Error { get; private set; }
            public GameResults FullResults { get { return null; } }

            public void Clear() { }

            public void DisplayResults(ResultsMode mode, Action<ResultsReturnValue> onDone)
            {
                if (onDone != null)
                {
                    onDone(new ResultsReturnValue(ResultsReturnMode.Quit));
                }
            }

            public int WinnerIndex() { return -1; }
        }

        /// <summary>
        /// The result for a normal finish. It holds the runner and the results display until Clear
        /// lets go of them, and its end mode is always Normal.
        /// </summary>
        private class NormalResults : IGameResult
        {
            public NormalResults(GameRunner runner, GameResultsRunner resultsRunner, MenuSystem menusys, GameResults results)
            {
                this.runner = runner;
                this.menusys = menusys;
                this.resultsRunner = resultsRunner;
                Error = runner.Error;
                FullResults = results;
            }

            private GameRunner runner;

            private GameResultsRunner resultsRunner;

            private MenuSystem menusys;

            public GameRunner Runner { get { return runner; } }
            public GameRunner.EndMode EndMode { get { return GameRunner.EndMode.Normal; } }

            public GameRunner.ErrorMode Error { get; private set; }
            public GameResults FullResults { get; private set; }

            /// <summary>
            /// Each reference is cleared once and then set to null, so repeated calls only turn the
            /// menu background back on.
            /// </summary>
            public void Clear()
            {
                if (runner != null)
                {
                    runner.ClearRunner();
                    runner = null;
                }
                if (resultsRunner != null)
                {
                    resultsRunner.HideResults();
                    resultsRunner = null;
                }
                menusys.sharedState.menuBG.SetActive(true);
            }

            /// <summary>
            /// Hides the menu background and shows the results, using the online layout only in
            /// Online mode. In GameOver mode no results menu is awaited, so neither Clear nor
            /// onDone runs from here.
            /// </summary>
            public void DisplayResults(ResultsMode mode, Action<ResultsReturnValue> onDone)
            {
                menusys.sharedState.menuBG.SetActive(false);
                resultsRunner.DisplayResults(FullResults, runner, mode == ResultsMode.Online);
                if (mode != ResultsMode.GameOver)
                {
                    ResultsMenuUpdate.DisplayResults(menusys, mode)
                        .Then((value) =>
                        {
                            Clear();
                            if (onDone != null)
                            {
                                onDone(value);
                            }
                        })
                        .Catch((err) =>
                        {
                            Debug.LogException(err);
                            Clear();
                            if (OnlineMenuContent.ShouldHandleError(menusys, err, null))
                            {
                                menusys.RequestSwitchScreen("mainmenu", null, true, false);
                            }
                        });
                }
            }

            /// <summary>
            /// Returns the first slot with place 1, or -1 when no player is in first place.
            /// </summary>
            public int WinnerIndex()
            {
                var players = FullResults.players;
                for (int i = 0; i < players.Length; i++)
                {
                    if(players[i].place == 1)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }
    }
}
