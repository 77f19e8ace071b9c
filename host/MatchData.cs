// The game data a local match loads, in its plainest working form with no art: one fighter (a moveset TextAsset
// written with BulkSerialize) and its skin, one stage, the GameInstance and game-end UI prefabs, the scenes that
// AgentLoading loads for their ids; and the match objects that the menu scene holds beside its GameStartScript.
using System;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;
using UnityStandIn;

namespace Host
{
    public static class MatchData
    {
        public const string CharId = "char_test", SkinId = "skin_test_default", StageId = "stage_test";

        // The assets, registered at the start: prefabs, the id scenes, and the achievements asset (on Steam, not
        // running here) which counts the local match.
        public static void Register()
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var achievements = ScriptableObject.CreateInstance<AchievementTracking>();
            MenuScene.Set(achievements, "achSteam", ScriptableObject.CreateInstance<AchievementDataSteam>());
            Player.RegisterResource("Achievements", achievements);
            var fighter = FighterPrefab(holder);
            var stage = StagePrefab(holder);
            Player.RegisterResource("Agents/" + CharId, fighter);
            Player.RegisterResource("Agents/" + StageId, stage);
            Player.RegisterResource("Prefabs/game", GamePrefab(holder));
            Player.RegisterResource("Prefabs/GameEndUI", Child(holder, "GameEndUI").AddComponent<GameUIObject>());
            var skin = ScriptableObject.CreateInstance<SkinData>();
            Player.RegisterScene(CharId, () => Inactive<LoadedAgent>("LoadedAgent", la => { la.agentId = CharId; la.agentPrefab = fighter; }));
            Player.RegisterScene(SkinId, () => Inactive<LoadedSkin>("LoadedSkin", ls => { ls.skinId = SkinId; ls.skin = skin; }));
            Player.RegisterScene(StageId, () => Inactive<LoadedAgent>("LoadedAgent", la => { la.agentId = StageId; la.agentPrefab = stage; }));
        }

        // The scene's match objects: AgentLoading with the id → scene table, the runner with its setup and UI, the
        // mode setup with one object per mode, the metadata, slot colours, and the menu's transition (a developer
        // scene has no menu).
        public static void AddTo(MenuSystem menu, GameStartScript start)
        {
            var ids = ScriptableObject.CreateInstance<AgentIdsToScene>();
            ids.scenesConfigFile = new TextAsset($"{CharId}: {CharId}\n{SkinId}: {SkinId}\n{StageId}: {StageId}\n");
            Inactive<AgentLoading>("AgentLoading", al => al.idScenes = ids);

            var runnerGo = new GameObject("GameRunner");
            runnerGo.SetActive(false);
            var runner = runnerGo.AddComponent<GameRunner>();
            MenuScene.Set(runner, "spawnGame", Resources.Load<GameInstance>("Prefabs/game"));
            MenuScene.Set(runner, "setup", runnerGo.AddComponent<GameSetup>());
            runner.ui = Child(runnerGo, "GameUI").AddComponent<GameUI>();
            runner.gameSettings = ScriptableObject.CreateInstance<GPSHolder>();
            runnerGo.SetActive(true);
            start.runner = runner;

            start.modesetup.endless = new GameObject("endless").AddComponent<GameMode>();
            start.modesetup.timed = new GameObject("timed").AddComponent<GameModeTimed>();
            start.modesetup.stocks = new GameObject("stocks").AddComponent<GameModeStocks>();

            var character = ScriptableObject.CreateInstance<CharacterMetaData>();
            character.id = CharId;
            character.skins = new[] { new CharacterMetaData.CharacterSkinMetaData { id = SkinId, resMiniPortraits = new string[4] } };
            var stage = ScriptableObject.CreateInstance<StageMetaData>();
            stage.id = StageId;
            stage.blastzoneDistDown = stage.blastzoneDistUp = stage.blastzoneDistLeft = stage.blastzoneDistRight = 5f;
            start.gmd = ScriptableObject.CreateInstance<GameMetaData>();
            start.gmd.characterMetas = new[] { character };
            start.gmd.stageMetas = new[] { stage };
            start.uiColors = ScriptableObject.CreateInstance<UIColorsData>();
            MenuScene.Set(start.uiColors, "slotcolors", new[] { Color.red, Color.blue, Color.green, Color.yellow });
            start.spawnGameEndUI = Resources.Load<GameUIObject>("Prefabs/GameEndUI");
            if (menu != null)
            {
                menu.slimeTransition = MenuScene.Child(menu.gameObject, "SlimeTransition").AddComponent<Animator>();
            }
            MenuScene.MatchUI(start);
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

        public static AgentState State(params StateAction[] atFrame0)
        {
            var s = new AgentState { timeline = new AgentState.TimedAction[atFrame0.Length] };
            for (int i = 0; i < atFrame0.Length; i++)
            {
                s.timeline[i] = new AgentState.TimedAction { frame = 0f, action = atFrame0[i] };
            }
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
            {
                new GameAgentStateMachine.IdState { id = id, state = state }.WriteSerial(w);
            }
            return new TextAsset(w.GetString());
        }

        // The fighter: bones, movement (walks off ledges instead of stopping at them), controls, state machine, combat.
        static GameAgent FighterPrefab(GameObject holder)
        {
            var go = Child(holder, CharId);
            var pos = Child(go, "pos").transform;
            var rotate = Child(pos.gameObject, "rotate").transform;
            var body = Child(rotate.gameObject, "body", new Vector3(0f, 1f, 0f)).transform;
            var agent = go.AddComponent<GameAgent>();
            agent.GameUniqueIdentifier = CharId;
            MenuScene.Set(go.AddComponent<GameAgentMovement>(), "moveConfig", new GameStage.MovementConfig { getParented = true, leaveEdges = true });
            var bones = go.AddComponent<GameAgentBones>();
            bones.posBone = pos;
            bones.rotateBone = rotate;
            bones.centerBone = body;
            bones.lookBone = body;
            MenuScene.Set(bones, "bones", new[] { body });
            go.AddComponent<GameAgentControls>();
            MenuScene.Set(go.AddComponent<GameAgentStateMachine>(), "stateLayers", new[] { Moveset() });
            go.AddComponent<GameAgentAttack>();
            go.AddComponent<GameAgentHurtset>();
            go.AddComponent<GameAgentCombat>();
            go.AddComponent<GameAgentData>();
            go.AddComponent<GameAgentJumps>();
            go.AddComponent<GameAgentSkins>();
            return agent;
        }

        // The stage: a solid block whose top, x -10..10 at y 0, is the floor; a platform at y 4 over x -2..2; spawn
        // points left on the floor and above the platform.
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
            MenuScene.Set(stage, "stageSources", new MonoStageSource[] { block });
            MenuScene.Set(stage, "parts", new[] { new GameAgentStage.StagePart { id = "platform", sources = new MonoStageSource[] { plat } } });
            stage.SpawnPoints = new[]
            {
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Single, index = 0, spawns = new[] { Child(go, "spawn0", new Vector3(-6f, 0.5f, 0f)).transform } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Single, index = 1, spawns = new[] { Child(go, "spawn1", new Vector3(0f, 5f, 0f)).transform } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Respawn, spawns = new[] { Child(go, "respawn", new Vector3(0f, 2f, 0f)).transform } },
            };
            return agent;
        }

        // The GameInstance: FX and SFX banks, a camera point, the item list, a place for recycled agents.
        static GameInstance GamePrefab(GameObject holder)
        {
            var go = Child(holder, "game");
            var game = go.AddComponent<GameInstance>();
            MenuScene.Set(game.fx, "localFX", go.AddComponent<GameFXBank>());
            MenuScene.Set(game.fx, "spawnFXLayers", new GameFXBank[0]);
            game.sfxhandler.sfx = go.AddComponent<GameSFXBank>();
            game.items.itemMeta = ScriptableObject.CreateInstance<ItemMetaData>();
            var cam = Child(go, "camera").AddComponent<GameCameraPoint>();
            cam.cam = cam.transform;
            cam.punchPt = Child(cam.gameObject, "punch").transform;
            cam.renderCam = cam.punchPt.gameObject.AddComponent<Camera>();
            MenuScene.Set(game.camerasystem, "camPt", cam);
            game.agentrecycling.hideAgents = Child(go, "hidden").transform;
            return game;
        }
    }
}
