using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// A local match as the game starts and runs it: GameStartScript.StartGame → GameModeSetup →
    /// GameRunner.StartRun → AgentLoading loads the fighter, skin and stage scenes → GameMode spawns
    /// them → GameRunner steps GameInstance.DoFrame in the player loop until the mode ends and the
    /// results reach IGameEvents. The data is what the game ships in its plainest working form: blank
    /// placeholders built in code, the moveset a TextAsset written with BulkSerialize.
    /// </summary>
    public class MatchStartTests
    {
        const string CharId = "char_test", SkinId = "skin_test_default", StageId = "stage_test";

        sealed class Events : IGameEvents
        {
            public GameRunner started;
            public IGameResult ended;
            public void GameStarted(GameRunner runner) { started = runner; }
            public void GameEnded(IGameResult results) { ended = results; }
        }

        static GameObject Child(GameObject parent, string name, Vector3 at = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        // Adds components while the object is inactive, so Awake/OnEnable see the fields set.
        static T Inactive<T>(string name, Action<T> fill) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var c = go.AddComponent<T>();
            fill(c);
            go.SetActive(true);
            return c;
        }

        static AgentState State(params StateAction[] atFrame0)
        {
            var s = new AgentState { timeline = new AgentState.TimedAction[atFrame0.Length] };
            for (int i = 0; i < atFrame0.Length; i++)
                s.timeline[i] = new AgentState.TimedAction { frame = 0f, action = atFrame0[i] };
            return s;
        }

        static TextAsset Moveset()
        {
            var states = new[]
            {
                ("entrance", State()),
                ("idle", State()),
                (GameAgentStateMachine.DieBottomMoveID, State(new SAEventKO { ko = SAEventKO.KO.bottom })),
                (GameAgentStateMachine.RespawnMoveId, State()),
            };
            var w = new Writer();
            w.AddInt(states.Length);
            foreach (var (id, state) in states)
                new GameAgentStateMachine.IdState { id = id, state = state }.WriteSerial(w);
            return new TextAsset(w.GetString());
        }

        /// <summary>The fighter prefab: bones, movement, controls, state machine, combat.</summary>
        static GameAgent FighterPrefab(GameObject holder)
        {
            var go = Child(holder, CharId);
            var pos = Child(go, "pos").transform;
            var rotate = Child(pos.gameObject, "rotate").transform;
            var body = Child(rotate.gameObject, "body", new Vector3(0f, 1f, 0f)).transform;
            var agent = go.AddComponent<GameAgent>();
            agent.GameUniqueIdentifier = CharId;
            // Walks off ledges instead of stopping at them.
            MatchTests.Set(go.AddComponent<GameAgentMovement>(), "moveConfig", new GameStage.MovementConfig { getParented = true, leaveEdges = true });
            var bones = go.AddComponent<GameAgentBones>();
            bones.posBone = pos;
            bones.rotateBone = rotate;
            bones.centerBone = body;
            bones.lookBone = body;
            MatchTests.Set(bones, "bones", new[] { body });
            go.AddComponent<GameAgentControls>();
            MatchTests.Set(go.AddComponent<GameAgentStateMachine>(), "stateLayers", new[] { Moveset() });
            go.AddComponent<GameAgentAttack>();
            go.AddComponent<GameAgentHurtset>();
            go.AddComponent<GameAgentCombat>();
            go.AddComponent<GameAgentData>();
            go.AddComponent<GameAgentJumps>();
            go.AddComponent<GameAgentSkins>();
            return agent;
        }

        /// <summary>
        /// The stage prefab: a solid block whose top, x -10..10 at y 0, is the floor; a platform at
        /// y 4 over x -2..2; spawn points left on the floor and above the platform.
        /// </summary>
        static GameAgent StagePrefab(GameObject holder)
        {
            var go = Child(holder, StageId);
            go.AddComponent<PolygonCollider2D>().points = new[] { new Vector2(-10f, 0f), new Vector2(10f, 0f), new Vector2(10f, -2f), new Vector2(-10f, -2f) };
            var block = go.AddComponent<PolygonStageSource>();
            block.pcss = new PolygonColliderStageSource { type = StageLine.WallType.ANY };
            var platform = Child(go, "platform", new Vector3(0f, 4f, 0f));
            platform.AddComponent<EdgeCollider2D>().points = new[] { new Vector2(-2f, 0f), new Vector2(2f, 0f) };
            var plat = platform.AddComponent<EdgeStageSource>();
            plat.ecss = new EdgeColliderStageSource { type = StageLine.WallType.FLOOR };
            var agent = go.AddComponent<GameAgent>();
            agent.GameUniqueIdentifier = StageId;
            var stage = go.AddComponent<GameAgentStage>();
            MatchTests.Set(stage, "stageSources", new MonoStageSource[] { block });
            MatchTests.Set(stage, "parts", new[] { new GameAgentStage.StagePart { id = "platform", sources = new MonoStageSource[] { plat } } });
            stage.SpawnPoints = new[]
            {
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Single, index = 0, spawns = new[] { Child(go, "spawn0", new Vector3(-6f, 0.5f, 0f)).transform } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Single, index = 1, spawns = new[] { Child(go, "spawn1", new Vector3(0f, 5f, 0f)).transform } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Respawn, spawns = new[] { Child(go, "respawn", new Vector3(0f, 2f, 0f)).transform } },
            };
            return agent;
        }

        /// <summary>
        /// The GameInstance prefab: FX and SFX banks, a camera point, the item list, a place for
        /// recycled agents.
        /// </summary>
        static GameInstance GamePrefab(GameObject holder)
        {
            var go = Child(holder, "game");
            var game = go.AddComponent<GameInstance>();
            MatchTests.Set(game.fx, "localFX", go.AddComponent<GameFXBank>());
            MatchTests.Set(game.fx, "spawnFXLayers", new GameFXBank[0]);
            game.sfxhandler.sfx = go.AddComponent<GameSFXBank>();
            game.items.itemMeta = ScriptableObject.CreateInstance<ItemMetaData>();
            var cam = Child(go, "camera").AddComponent<GameCameraPoint>();
            cam.cam = cam.transform;
            cam.punchPt = Child(cam.gameObject, "punch").transform;
            cam.renderCam = cam.punchPt.gameObject.AddComponent<Camera>();
            MatchTests.Set(game.camerasystem, "camPt", cam);
            game.agentrecycling.hideAgents = Child(go, "hidden").transform;
            return game;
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
        /// The host's menu scene, and beside it what the game's scene holds for a match: the
        /// runner with its setup and UI, the mode setup with one object per mode, AgentLoading
        /// with the id → scene table, and the fighter, skin and stage scenes it loads.
        /// </summary>
        static Match NewMatch()
        {
            Player.Reset();
            InputFeed.Reset();
            Player.PersistentDataPath = Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Controllers.ClearControllers();
            var m = new Match();
            // The announcer's and the UI sounds' data (no lines, no clips) and the source prefab
            // that the announcer's pool is made of.
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var vo = Child(holder, "VO_AS");
            vo.AddComponent<GameVOSource>().source = vo.AddComponent<AudioSource>();
            Player.RegisterResource("Sound/VO_AS", vo);
            var ui = Child(holder, "UI_SFX_AS");
            ui.AddComponent<UISfxSource>().source = ui.AddComponent<AudioSource>();
            Player.RegisterResource("Sound/UI_SFX_AS", ui);
            Player.RegisterResource("VoiceOver/GameVoiceOverMetaData", ScriptableObject.CreateInstance<VoiceOverMetaData>());
            Player.RegisterResource("VoiceOver/GameVoiceOverEventsMetadata", ScriptableObject.CreateInstance<VoEventsMetadata>());
            Player.RegisterResource("UISFX/UISoundMetadata", ScriptableObject.CreateInstance<GameUISoundMetadata>());
            // The achievements asset, on Steam (not running here), which counts the local match.
            var achievements = ScriptableObject.CreateInstance<AchievementTracking>();
            MatchTests.Set(achievements, "achSteam", ScriptableObject.CreateInstance<AchievementDataSteam>());
            Player.RegisterResource("Achievements", achievements);
            var fighter = FighterPrefab(holder);
            var stageAgent = StagePrefab(holder);
            var gamePrefab = GamePrefab(holder);
            var endUI = Child(holder, "GameEndUI").AddComponent<GameUIObject>();
            // Registered to become prefabs (assets the scenes reference); nothing loads them by path.
            Player.RegisterResource("Agents/" + CharId, fighter);
            Player.RegisterResource("Agents/" + StageId, stageAgent);
            Player.RegisterResource("Prefabs/game", gamePrefab);
            Player.RegisterResource("Prefabs/GameEndUI", endUI);
            var skin = ScriptableObject.CreateInstance<SkinData>();
            Player.RegisterScene(CharId, () => Inactive<LoadedAgent>("LoadedAgent", la => { la.agentId = CharId; la.agentPrefab = fighter; }));
            Player.RegisterScene(SkinId, () => Inactive<LoadedSkin>("LoadedSkin", ls => { ls.skinId = SkinId; ls.skin = skin; }));
            Player.RegisterScene(StageId, () => Inactive<LoadedAgent>("LoadedAgent", la => { la.agentId = StageId; la.agentPrefab = stageAgent; }));

            m.character = ScriptableObject.CreateInstance<CharacterMetaData>();
            m.character.id = CharId;
            m.character.skins = new[] { new CharacterMetaData.CharacterSkinMetaData { id = SkinId } };
            m.stage = ScriptableObject.CreateInstance<StageMetaData>();
            m.stage.id = StageId;
            m.stage.blastzoneDistDown = m.stage.blastzoneDistUp = m.stage.blastzoneDistLeft = m.stage.blastzoneDistRight = 5f;

            Host.GameData.Register();
            var menu = Host.MenuScene.Build();
            m.start = menu.sharedState.gameStartScript;
            // What the menu plays when the match hands back to it.
            menu.slimeTransition = Host.MenuScene.Child(menu.gameObject, "SlimeTransition").AddComponent<Animator>();

            var ids = ScriptableObject.CreateInstance<AgentIdsToScene>();
            ids.scenesConfigFile = new TextAsset($"{CharId}: {CharId}\n{SkinId}: {SkinId}\n{StageId}: {StageId}\n");
            Inactive<AgentLoading>("AgentLoading", al => al.idScenes = ids);

            var runnerGo = new GameObject("GameRunner");
            runnerGo.SetActive(false);
            m.runner = runnerGo.AddComponent<GameRunner>();
            MatchTests.Set(m.runner, "spawnGame", gamePrefab);
            MatchTests.Set(m.runner, "setup", runnerGo.AddComponent<GameSetup>());
            m.runner.ui = Child(runnerGo, "GameUI").AddComponent<GameUI>();
            m.runner.gameSettings = ScriptableObject.CreateInstance<GPSHolder>();
            runnerGo.SetActive(true);

            var modes = new GameObject("GameModeSetup").AddComponent<GameModeSetup>();
            modes.endless = new GameObject("endless").AddComponent<GameMode>();
            modes.timed = new GameObject("timed").AddComponent<GameModeTimed>();
            modes.stocks = new GameObject("stocks").AddComponent<GameModeStocks>();

            var colors = ScriptableObject.CreateInstance<UIColorsData>();
            MatchTests.Set(colors, "slotcolors", new[] { Color.red, Color.blue, Color.green, Color.yellow });
            var gmd = ScriptableObject.CreateInstance<GameMetaData>();
            gmd.characterMetas = new[] { m.character };
            gmd.stageMetas = new[] { m.stage };
            m.start.runner = m.runner;
            m.start.modesetup = modes;
            m.start.uiColors = colors;
            m.start.gmd = gmd;
            m.start.spawnGameEndUI = endUI;

            // The menu scene starts the controllers on its first frame.
            Frame();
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
        static void Frame()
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

        static void Start(Match m, GameModeSetup.ModeConfig mode)
        {
            var players = new[]
            {
                new GameSetup.PlayerData(m.keyboard, m.character, 0, 0, 0, null),
                new GameSetup.PlayerData(ComputerController.GetCPUCtrl(1, 1), m.character, SkinId, 1, 1, null),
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

        [Fact]
        public void AStockMatchEndsWhenAFighterWalksOffTheStageWithItsLastStock()
        {
            var m = NewMatch();
            var mode = GameModeSetup.ModeConfig.Default;
            mode.stockLimit = 1;
            InputFeed.SetKey(KeyCode.RightArrow, true);
            Play(m, mode, () =>
            {
                GameInstance game = m.runner.SpawnedGame;

                RunUntil(() => m.events.ended != null, 600);

                Assert.Equal(0, game.stockindex.GetStockCount(0));
                Assert.Equal(1, game.stockindex.GetStockCount(1));
                var results = m.events.ended;
                Assert.Equal(GameRunner.EndMode.Normal, results.EndMode);
                Assert.Equal(1, results.WinnerIndex());
                Assert.Equal(0, results.FullResults.players[0].stocksLeft);
                Assert.False(results.FullResults.draw);
            });
        }
    }
}
