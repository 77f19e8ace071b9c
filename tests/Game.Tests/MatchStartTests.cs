using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Melvorio;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// A local match as the game starts and runs it: GameStartScript.StartGame → GameModeSetup →
    /// GameRunner.StartRun → AgentLoading loads the fighter, skin and stage scenes → GameMode spawns
    /// them → GameRunner steps GameInstance.DoFrame in the player loop until the mode ends and the
    /// results reach IGameEvents. The data is the host's (Host.MatchData), started as the program starts.
    /// </summary>
    public class MatchStartTests
    {
        sealed class Events : IGameEvents
        {
            public GameRunner started;
            public IGameResult ended;
            public void GameStarted(GameRunner runner) { started = runner; }
            public void GameEnded(IGameResult results) { ended = results; }
        }

        sealed class Match
        {
            public GameStartScript start;
            public GameRunner runner;
            public Events events = new Events();
            public KeyboardController keyboard;
            public CharacterMetaData character;
            public StageMetaData stage;
        }

        /// <summary>
        /// The program's start (Host.Program.Start: the game's data, the match data, the menu scene) and the
        /// GameStartScript that the menu scene holds, wired with the match objects.
        /// </summary>
        static Match NewMatch()
        {
            Player.Reset();
            InputFeed.Reset();
            Player.PersistentDataPath = Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Controllers.ClearControllers();
            Host.Program.Start();
            // The menu scene starts the controllers on its first frames; the player passes the first screens.
            MenuKeys.PassTheStart(Press, Frame);
            var m = new Match { start = UnityEngine.Object.FindObjectOfType<GameStartScript>() };
            m.runner = m.start.runner;
            m.character = m.start.gmd.characterMetas[0];
            m.stage = m.start.gmd.stageMetas[0];
            m.keyboard = (KeyboardController)Controllers.GetControllers().Single(c => c is KeyboardController);
            m.keyboard.AssignDefaults();
            return m;
        }

        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame;

        /// <summary>
        /// One frame of the player loop. GameRunner paces the match by the wall clock, as Unity's
        /// player runs at the display's 60 Hz, so each frame starts 1/60 s after the last.
        /// </summary>
        internal static void Frame()
        {
            while (clock.Elapsed.TotalSeconds < lastFrame + 1.0 / 60.0)
                Thread.Sleep(1);
            lastFrame = clock.Elapsed.TotalSeconds;
            Player.Frame();
        }

        static void RunUntil(Func<bool> done, int maxFrames)
        {
            int n = 0;
            while (!done())
            {
                Assert.True(++n <= maxFrames, "gave up after " + maxFrames + " frames");
                Frame();
            }
        }

        /// <summary>
        /// The keyboard's player against a level 0 CPU, which stands still on the ground.
        /// </summary>
        static void Start(Match m, GameModeSetup.ModeConfig mode)
        {
            var players = new[]
            {
                new GameSetup.PlayerData(m.keyboard, m.character, 0, 0, 0, null),
                new GameSetup.PlayerData(ComputerController.GetCPUCtrl(1, 0), m.character, Host.MatchData.SkinId, 1, 1, null),
            };
            m.start.StartGame(new GameStartScript.Config(mode, default, 42, true), new GameSetup.StageData(m.stage), players, m.events);
            RunUntil(() => m.events.started != null && m.runner.SpawnedMode.AllowControl, 600);
        }

        /// <summary>
        /// Starts the match and runs the checks; then leaves it as the results screen does
        /// (IGameResult.Clear → GameRunner.ClearRunner), which drops the load requests that
        /// AgentLoading keeps in static state.
        /// </summary>
        static void Play(Match m, GameModeSetup.ModeConfig mode, Action checks)
        {
            try
            {
                Start(m, mode);
                checks();
            }
            finally
            {
                if (m.events.ended != null)
                    m.events.ended.Clear();
                else
                    m.runner.ClearRunner();
            }
        }

        [Fact]
        public void ATimedMatchStartedFromTheStartScriptRunsUntilItsTimeIsUp()
        {
            var m = NewMatch();
            var mode = GameModeSetup.ModeConfig.Default;
            mode.mode = GameModeSetup.Mode.Timed;
            mode.timeFrames = 90;
            InputFeed.SetKey(KeyCode.RightArrow, true);
            Play(m, mode, () =>
            {
                GameInstance game = m.runner.SpawnedGame;
                GameAgent walker = m.runner.SpawnedMode.GetPlayerAgent(0), rider = m.runner.SpawnedMode.GetPlayerAgent(1);
                walker.TryGetMovement(out var walk);
                rider.TryGetMovement(out var ride);
                Transform platform = game.GetComponentInChildren<EdgeStageSource>().transform;
                Assert.True(walk.MovementState.grounded);
                Assert.True(ride.MovementState.grounded);
                Assert.Equal(4f, rider.GetPosition().y, 3);
                float walkX = walker.GetPosition().x, rideX = rider.GetPosition().x, platX = platform.position.x;

                // The platform slides right 0.05 a frame, as a stage animation would move it.
                for (int i = 0; i < 30; i++)
                {
                    platform.position += new Vector3(0.05f, 0f, 0f);
                    Frame();
                }

                Assert.True(walk.MovementState.grounded);
                Assert.Equal(0f, walker.GetPosition().y, 3);
                Assert.True(walker.GetPosition().x > walkX + 1f);
                Assert.True(ride.MovementState.grounded);
                Assert.Equal(platform.position.x - platX, rider.GetPosition().x - rideX, 2);

                // Switched off, the platform drops its rider.
                var stage = game.GetComponentInChildren<GameAgentStage>();
                stage.SetPartActive(stage.GetPartId("platform"), false);
                for (int i = 0; i < 10; i++)
                    Frame();
                Assert.False(ride.MovementState.grounded);
                Assert.True(rider.GetPosition().y < 3.9f);

                RunUntil(() => m.events.ended != null, 400);
                Assert.True(m.runner.SpawnedMode.Done(m.runner, game));
                Assert.Equal(0, m.runner.SpawnedMode.timerSeconds);
                var results = m.events.ended;
                Assert.Equal(GameRunner.EndMode.Normal, results.EndMode);
                Assert.Equal(GameModeSetup.Mode.Timed, results.FullResults.mode.mode);
                // No KOs on either side: the score ties, and a free-for-all tie-break still ranks one first.
                Assert.Equal(0, results.FullResults.players[0].timedScore);
                Assert.Equal(0, results.FullResults.players[1].timedScore);
                Assert.False(results.FullResults.draw);
                Assert.Equal(new[] { 1, 2 }, results.FullResults.players.Take(2).Select(p => p.place).OrderBy(p => p));
            });
        }

        static string State(GameAgent agent)
        {
            agent.TryGetStateMachine(out var sm);
            return sm.GetStateName(sm.CurrentStateId);
        }

        static float Damage(GameAgent agent)
        {
            agent.TryGetCombat(out var combat);
            return combat.DamageTaken;
        }

        /// <summary>
        /// Puts the CPU on the floor a little in front of the keyboard's fighter, in its reach.
        /// </summary>
        static void BringOver(GameAgent cpu, GameAgent fighter)
        {
            RunUntil(() => State(cpu) == "idle", 300);
            cpu.TryGetMovement(out var move);
            move.TeleportTo(fighter.GetPosition() + new Vector3(2f, 0f));
            move.EffectTeleport();
            RunUntil(() => move.MovementState.grounded, 60);
        }

        [Fact]
        public void AKeyboardFighterWalksJumpsShieldsGrabsAndThrowsAndAttacks()
        {
            var m = NewMatch();
            var mode = GameModeSetup.ModeConfig.Default;
            var errors = Errors(() => Play(m, mode, () =>
            {
                GameAgent fighter = m.runner.SpawnedMode.GetPlayerAgent(0), cpu = m.runner.SpawnedMode.GetPlayerAgent(1);
                float x0 = fighter.GetPosition().x;

                // The keyboard's default keys: the arrows walk, Space jumps, C shields, D (the grab macro) grabs,
                // Z attacks and, holding, throws.
                InputFeed.SetKey(KeyCode.RightArrow, true);
                RunUntil(() => fighter.GetPosition().x > x0 + 1f, 20);
                InputFeed.SetKey(KeyCode.RightArrow, false);

                Press(KeyCode.Space);
                Assert.Equal("jump", State(fighter));
                RunUntil(() => fighter.GetPosition().y > 2f, 30);
                RunUntil(() => State(fighter) == "idle", 60);

                InputFeed.SetKey(KeyCode.C, true);
                RunUntil(() => State(fighter) == "Block", 5);
                InputFeed.SetKey(KeyCode.C, false);
                RunUntil(() => State(fighter) == "idle", 5);

                BringOver(cpu, fighter);
                Press(KeyCode.D);
                RunUntil(() => State(fighter) == GameAgentStateMachine.GrabbingMoveId, 10);
                Assert.Equal(GameAgentStateMachine.GrabbedMoveId, State(cpu));
                for (int i = 0; i < 12; i++)
                    Frame();
                Press(KeyCode.Z);
                Assert.Equal("throw", State(fighter));
                Assert.Equal(GameAgentStateMachine.FlyMoveID, State(cpu));
                float thrown = Damage(cpu);
                Assert.True(thrown > 0f);

                BringOver(cpu, fighter);
                Press(KeyCode.Z);
                RunUntil(() => Damage(cpu) > thrown, 10);
                Assert.Equal(GameAgentStateMachine.FlyMoveID, State(cpu));
            }));
            Assert.Empty(errors);
        }

        [Fact]
        public void AThreeStockMatchEndsWithAWinnerWhenAFighterHasWalkedOffThreeTimes()
        {
            var m = NewMatch();
            var mode = GameModeSetup.ModeConfig.Default;
            mode.stockLimit = 3;
            InputFeed.SetKey(KeyCode.RightArrow, true);
            var errors = Errors(() => Play(m, mode, () =>
            {
                GameInstance game = m.runner.SpawnedGame;
                GameAgent walker = m.runner.SpawnedMode.GetPlayerAgent(0);

                // Each KO respawns the walker above the stage, and it walks off again.
                RunUntil(() => game.stockindex.GetStockCount(0) == 2, 600);
                RunUntil(() => walker.GetPosition().y > 0f && walker.GetPosition().x < 1f, 120);
                RunUntil(() => m.events.ended != null, 900);

                Assert.Equal(0, game.stockindex.GetStockCount(0));
                Assert.Equal(3, game.stockindex.GetStockCount(1));
                var results = m.events.ended;
                Assert.Equal(GameRunner.EndMode.Normal, results.EndMode);
                Assert.Equal(1, results.WinnerIndex());
                Assert.Equal(0, results.FullResults.players[0].stocksLeft);
                Assert.False(results.FullResults.draw);
            }));
            Assert.Empty(errors);
        }

        [Fact]
        public void ASportsMatchRunsWithItsBallUntilItsTimeIsUp()
        {
            var m = NewMatch();
            var mode = GameModeSetup.ModeConfig.Default;
            mode.mode = GameModeSetup.Mode.Sports;
            mode.sportsEndCondition = GameModeSports.EndCondition.Timed;
            mode.timeFrames = 120;
            var errors = Errors(() => Play(m, mode, () =>
            {
                GameInstance game = m.runner.SpawnedGame;
                // The ball beside the stage's goals.
                var ball = game.GetComponentsInChildren<GameAgentSports>().Single(s => s.isBall);
                RunUntil(() => m.events.ended != null, 600);

                ball.Agent.TryGetMovement(out var move);
                Assert.True(move.MovementState.grounded);
                Assert.Equal(GameRunner.EndMode.Normal, m.events.ended.EndMode);
                Assert.Equal(GameModeSetup.Mode.Sports, m.events.ended.FullResults.mode.mode);
            }));
            Assert.Empty(errors);
        }

        [Fact]
        public void InSportsTheBallKnockedOrCarriedIntoTheRightGoalScoresForTheLeftAndTheScoreLimitEndsTheMatch()
        {
            var m = NewMatch();
            var mode = GameModeSetup.ModeConfig.Default;
            mode.mode = GameModeSetup.Mode.Sports;
            mode.sportsEndCondition = GameModeSports.EndCondition.Score;
            mode.sportsScoreLimit = 2;
            var errors = Errors(() => Play(m, mode, () =>
            {
                GameInstance game = m.runner.SpawnedGame;
                GameAgent fighter = m.runner.SpawnedMode.GetPlayerAgent(0);
                GameAgentSports ball = game.GetComponentsInChildren<GameAgentSports>().Single(s => s.isBall);
                RunUntil(() => ball.Agent.Grounded, 120);
                ball.Agent.TryGetMovement(out var bm);
                fighter.TryGetMovement(out var fm);
                // The ball on the floor before the right goal (x 9), the keyboard's fighter behind it.
                Action beforeTheGoal = () =>
                {
                    bm.TeleportTo(new Vector3(7.5f, 0.1f));
                    bm.EffectTeleport();
                    fm.TeleportTo(new Vector3(6.3f, 0.1f));
                    fm.EffectTeleport();
                    RunUntil(() => ball.Agent.Grounded && fighter.Grounded, 60);
                };

                // Z knocks it in; the ball is put back in the middle, at rest.
                beforeTheGoal();
                Press(KeyCode.Z);
                RunUntil(() => game.sports.leftHandScore == 1, 60);
                Assert.Equal(0, game.sports.rightHandScore);
                RunUntil(() => ball.Agent.Grounded, 120);
                Assert.Equal(0f, ball.Agent.GetPosition().x, 2);

                // Grabbed (Z with C), it is carried over the goal line by its holder, as a launch carries a fighter: the
                // holder lets go of the ball put back. At the limit, the match is over, won by the left-hand team.
                beforeTheGoal();
                InputFeed.SetKey(KeyCode.C, true);
                Press(KeyCode.Z);
                InputFeed.SetKey(KeyCode.C, false);
                Assert.True(game.grabindex.TryGetGrabbed(fighter.addedToContextOrder, out int held) && held == ball.Agent.addedToContextOrder);
                fm.TeleportTo(new Vector3(9.6f, 3f));
                fm.EffectTeleport();
                RunUntil(() => m.events.ended != null, 240);
                Assert.Equal(GameRunner.EndMode.Normal, m.events.ended.EndMode);
                Assert.Equal(1, m.events.ended.FullResults.players.Single(p => p.team == 0 && p.active).place);
                // While the match slows to its end the ball scores no more: the results' goals are the final score.
                for (int i = 0; i < 120; i++)
                    Frame();
                Assert.Equal((2, 0), (game.sports.leftHandScore, game.sports.rightHandScore));
                Assert.Equal(2, m.events.ended.FullResults.stats[0].sportsScored);
            }));
            Assert.Empty(errors);
        }

        /// <summary>Runs the part of a test and returns the errors and exceptions that it logged.</summary>
        static System.Collections.Generic.List<string> Errors(Action run)
        {
            var errors = new System.Collections.Generic.List<string>();
            Application.LogCallback onLog = (text, stack, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception)
                    errors.Add(text);
            };
            Application.logMessageReceivedThreaded += onLog;
            try
            {
                run();
            }
            finally
            {
                Application.logMessageReceivedThreaded -= onLog;
            }
            return errors;
        }

        // The UI sounds, the announcer's events and lines, the sound pools and the music player that a match uses are
        // all there: nothing is missing, nothing throws.
        [Fact]
        public void AMatchPlaysItsSoundsOnTheScenesSourcesWithoutErrors()
        {
            var m = NewMatch();
            var mode = GameModeSetup.ModeConfig.Default;
            mode.mode = GameModeSetup.Mode.Timed;
            mode.timeFrames = 60;
            var errors = Errors(() => Play(m, mode, () => RunUntil(() => m.events.ended != null, 400)));
            Assert.Empty(errors);
            Assert.True(GameMusicSystem.TryGetInstance(out var music));
            Assert.Equal(3, music.GetComponentsInChildren<AudioSource>().Length);
        }

        // The remote players' side of an online match that is always ready and sends nothing.
        sealed class ReadyRemote : OnlineRemoteInput
        {
            public override bool AllPlayersLoadedReady() => true;
        }

        // A player of an online match, named, as the lobby describes it.
        sealed class Online : GameSetup.IPlayerExtData, GameSetup.IOnlinePlayerData
        {
            public bool Local { get; set; }
            public string Name => Local ? "local" : "remote";
            public GameSetup.IOnlinePlayerData OnlineData => this;
            public string Platform => "dummy";
            public int Ping => 0;
        }

        // An online match starts on the OnlineGameRunner with its in-match UI: the fighters of both of its games, the
        // shown one and the hidden one that confirms inputs, take their controllers, the local one and the remote one.
        [Fact]
        public void AnOnlineMatchStartsOnTheOnlineRunnerWithBothOfItsGamesControlled()
        {
            var m = NewMatch();
            var runner = m.start.onlineRunner;
            var errors = Errors(() =>
            {
                var players = new[]
                {
                    new GameSetup.PlayerData(m.keyboard, m.character, 0, 0, 0, new Online { Local = true }),
                    new GameSetup.PlayerData(new OnlineController(), m.character, Host.MatchData.SkinId, 1, 1, new Online()),
                };
                m.start.StartOnlineGame(new GameStartScript.Config(GameModeSetup.ModeConfig.Default, default, 42, true), new GameSetup.StageData(m.stage), players, new ReadyRemote(), m.events);
                RunUntil(() => m.events.started == runner, 600);
                foreach (GameInstance game in new[] { runner.SpawnedGame, runner.DelaySpawnedGame })
                {
                    for (int i = 0; i < 2; i++)
                    {
                        Assert.True(game.GetAgentFromPlayerIndex(i, out GameAgent fighter) && fighter.TryGetControls(out GameAgentControls controls) && controls.controller != null);
                    }
                }
                runner.ClearRunner();
            });
            Assert.Empty(errors);
        }

        static void Press(KeyCode key)
        {
            InputFeed.SetKey(key, true);
            Frame();
            Frame();
            InputFeed.SetKey(key, false);
            Frame();
            Frame();
        }

        [Fact]
        public void ReturnPausesTheMatchAndThePauseMenuQuitsToTheMainMenu()
        {
            var m = NewMatch();
            var errors = Errors(() =>
            {
                var players = new[]
                {
                    new GameSetup.PlayerData(m.keyboard, m.character, 0, 0, 0, null),
                    new GameSetup.PlayerData(ComputerController.GetCPUCtrl(1, 1), m.character, Host.MatchData.SkinId, 1, 1, null),
                };
                // With no IGameEvents the start script itself leaves the match for the menu.
                m.start.StartGame(new GameStartScript.Config(GameModeSetup.ModeConfig.Default, default, 42, true), new GameSetup.StageData(m.stage), players);
                RunUntil(() => m.start.menushared.isIngame && m.runner.SpawnedMode.AllowControl, 600);
                var hud = m.runner.ui.GetComponentInChildren<InGameUIScript>();
                Assert.Equal("0%", hud.transform.Find("Player1/Damage").GetComponent<TMPro.TMP_Text>().text);

                Press(KeyCode.Return);
                var pause = m.runner.SpawnedGame.GetComponentInChildren<PauseMenu>();
                Assert.True(pause.transform.Find("Menu").gameObject.activeInHierarchy);
                Assert.Equal(0f, Time.timeScale);
                // Down twice to Quit to menu, Yes; then Yes on Confirm.
                Press(KeyCode.DownArrow);
                Press(KeyCode.DownArrow);
                Press(KeyCode.Space);
                Assert.True(pause.transform.Find("Menu/Flow/Confirmation").gameObject.activeInHierarchy);
                Press(KeyCode.Space);
                var menu = m.start.menusys;
                RunUntil(() => menu.CurrentScreen() == "mainmenu" && menu.GetPresentScreen() != null, 300);
                Assert.Equal(1f, Time.timeScale);
                Assert.True(m.runner.SpawnedGame == null);
            });
            Assert.Empty(errors);
        }

        [Fact]
        public void InTrainingReturnOpensTheTrainingMenuWhoseQuitGoesToCharacterSelect()
        {
            var m = NewMatch();
            var errors = Errors(() =>
            {
                m.start.menushared.StoreCharacterSelectMode(CharacterSelectScreen.Mode.Training);
                var players = new[] { new GameSetup.PlayerData(m.keyboard, m.character, 0, 0, 0, null) };
                var mode = GameModeSetup.ModeConfig.Default;
                mode.mode = GameModeSetup.Mode.Endless;
                m.start.StartGame(new GameStartScript.Config(mode, default, 42, false), new GameSetup.StageData(m.stage), players);
                RunUntil(() => m.start.menushared.isIngame && m.runner.SpawnedMode.AllowControl, 600);
                var training = m.runner.ui.GetComponentInChildren<TrainingUI>();
                Press(KeyCode.Return);
                Assert.True(training.transform.Find("Menu").gameObject.activeInHierarchy);
                Assert.False(m.runner.ui.Mid.gameObject.activeSelf);
                // Down to Quit, the last item, and Yes.
                for (int i = 0; i < 7; i++)
                    Press(KeyCode.DownArrow);
                Press(KeyCode.Space);
                RunUntil(() => m.start.menusys.CurrentScreen() == "charselect", 300);
                Assert.False(m.start.menushared.isIngame);
            });
            Assert.Empty(errors);
        }

        [Fact]
        public void InTrainingTheHitboxesRowShowsTheFightersBoxesWithoutErrors()
        {
            var m = NewMatch();
            var errors = Errors(() =>
            {
                m.start.menushared.StoreCharacterSelectMode(CharacterSelectScreen.Mode.Training);
                var players = new[] { new GameSetup.PlayerData(m.keyboard, m.character, 0, 0, 0, null) };
                var mode = GameModeSetup.ModeConfig.Default;
                mode.mode = GameModeSetup.Mode.Endless;
                m.start.StartGame(new GameStartScript.Config(mode, default, 42, false), new GameSetup.StageData(m.stage), players);
                try
                {
                    Hitboxes(m);
                }
                finally
                {
                    m.runner.ClearRunner();
                }
            });
            Assert.Empty(errors);
        }

        static void Hitboxes(Match m)
        {
            RunUntil(() => m.start.menushared.isIngame && m.runner.SpawnedMode.AllowControl, 600);
            GameInstance game = m.runner.SpawnedGame;
            GameAgent fighter = m.runner.SpawnedMode.GetPlayerAgent(0);
            HitboxVisual[] Shown() => game.GetComponentsInChildren<HitboxVisual>().Where(v => v.ren.enabled).ToArray();
            Assert.Empty(Shown());

            // Return opens the menu, Down to Hitboxes, Right turns it on, Return plays on.
            Press(KeyCode.Return);
            Press(KeyCode.DownArrow);
            Press(KeyCode.RightArrow);
            Press(KeyCode.Return);
            Frame();
            // The fighter's hurtbox, on its body; attacking, its hitbox too.
            Assert.Single(Shown());
            Assert.Equal(fighter.GetCenter().x, Shown()[0].transform.position.x, 2);
            InputFeed.SetKey(KeyCode.Z, true);
            RunUntil(() => Shown().Length == 2, 10);
            InputFeed.SetKey(KeyCode.Z, false);
        }
    }
}
