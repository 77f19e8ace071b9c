// The game data a local match loads, in its plainest working form with no art: one fighter (its moveset and data in
// host/FighterData.cs) and its skin, one stage, the prop that every item and ball is, the GameInstance and game-end
// UI prefabs, the CPU tactics, the scenes that AgentLoading loads for their ids; and the match objects that the
// menu scene holds beside its GameStartScript.
using System;
using Melvorio;
using UnityEngine;
using UnityStandIn;

namespace Host
{
    public static class MatchData
    {
        public const string CharId = "char_test", SkinId = "skin_test_default", StageId = "stage_test";

        // The item table: every item is the plain prop. The game instance and the item rules screen read it.
        public static ItemMetaData Items { get; private set; }

        // The assets, registered at the start: prefabs (the item and the ball too, as assets that outlive the scene),
        // the CPU tactics, the id scenes, and the achievements asset (on Steam, not running here) which counts the
        // local match.
        public static void Register()
        {
            otherIds = "";
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var achievements = ScriptableObject.CreateInstance<AchievementTracking>();
            MenuScene.Set(achievements, "achSteam", ScriptableObject.CreateInstance<AchievementDataSteam>());
            Player.RegisterResource("Achievements", achievements);
            var fighter = FighterPrefab(holder);
            var stage = StagePrefab(holder);
            var item = PropPrefab(holder, "item_test", false);
            var ball = PropPrefab(holder, "ball_test", true);
            Items = ItemTable(item);
            Player.RegisterResource("Agents/" + CharId, fighter);
            Player.RegisterResource("Agents/" + StageId, stage);
            Player.RegisterResource("Agents/item_test", item);
            Player.RegisterResource("Agents/ball_test", ball);
            Player.RegisterResource("Prefabs/game", GamePrefab(holder, ball));
            Player.RegisterResource("cpustandardtactics", FighterData.Tactics());
            Player.RegisterResource("Prefabs/GameEndUI", Child(holder, "GameEndUI").AddComponent<GameUIObject>());
            var skin = ScriptableObject.CreateInstance<SkinData>();
            Player.RegisterScene(CharId, () => Inactive<LoadedAgent>("LoadedAgent", la => { la.agentId = CharId; la.agentPrefab = fighter; }));
            Player.RegisterScene(SkinId, () => Inactive<LoadedSkin>("LoadedSkin", ls => { ls.skinId = SkinId; ls.skin = skin; }));
            Player.RegisterScene(StageId, () => Inactive<LoadedAgent>("LoadedAgent", la => { la.agentId = StageId; la.agentPrefab = stage; }));
        }

        // The ids that the fighter and a blank skin also load under (a developer scene names its fighters by its own
        // list), each its own scene, listed for the agent loader.
        internal static string otherIds = "";

        public static void RegisterFighterAs(string charId, string skinId)
        {
            var fighter = Resources.Load<GameAgent>("Agents/" + CharId);
            var skin = ScriptableObject.CreateInstance<SkinData>();
            Player.RegisterScene(charId, () => Inactive<LoadedAgent>("LoadedAgent", la => { la.agentId = charId; la.agentPrefab = fighter; }));
            Player.RegisterScene(skinId, () => Inactive<LoadedSkin>("LoadedSkin", ls => { ls.skinId = skinId; ls.skin = skin; }));
            otherIds += $"{charId}: {charId}\n{skinId}: {skinId}\n";
        }

        // The scene's match objects: AgentLoading with the id → scene table, the runner with its setup and UI, the
        // mode setup with one object per mode, the metadata, slot and team colours, and the menu's transition.
        public static void AddTo(MenuSystem menu, GameStartScript start)
        {
            var ids = ScriptableObject.CreateInstance<AgentIdsToScene>();
            ids.scenesConfigFile = new TextAsset($"{CharId}: {CharId}\n{SkinId}: {SkinId}\n{StageId}: {StageId}\n" + otherIds);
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
            start.modesetup.sports = new GameObject("sports").AddComponent<GameModeSports>();

            start.gmd = Meta;
            start.gmd.itemMeta = Items;
            start.uiColors = ScriptableObject.CreateInstance<UIColorsData>();
            MenuScene.Set(start.uiColors, "slotcolors", new[] { Color.red, Color.blue, Color.green, Color.yellow });
            MenuScene.Set(start.uiColors, "teamcolors", new[] { Color.red, Color.blue, Color.green, Color.yellow });
            start.spawnGameEndUI = Resources.Load<GameUIObject>("Prefabs/GameEndUI");
            menu.slimeTransition = MenuScene.Child(menu.gameObject, "SlimeTransition").AddComponent<Animator>();
            MenuScene.MatchUI(start);
            MenuScene.AddOnline(menu, start);
            ArcadeData.AddTo(start);
        }

        static GameMetaData meta;

        // The game's metadata asset, which the start script and the menus share: the fighter with its announcer
        // names and its skin in four colours (names, and blank portraits), and the stage with its music.
        public static GameMetaData Meta
        {
            get
            {
                if (meta == null)
                {
                    var character = ScriptableObject.CreateInstance<CharacterMetaData>();
                    character.id = CharId;
                    character.locName = CharId;
                    character.charNameAnnouncerId = "announcer_" + CharId;
                    character.charNameAnnouncerExclamationId = "announcer_" + CharId + "_exclamation";
                    character.skins = new[]
                    {
                        new CharacterMetaData.CharacterSkinMetaData
                        {
                            id = SkinId, locNames = new[] { SkinId + "_0", SkinId + "_1", SkinId + "_2", SkinId + "_3" },
                            resPortraits = new string[4], resMediumPortraits = new string[4], resMiniPortraits = new string[4]
                        }
                    };
                    var stage = ScriptableObject.CreateInstance<StageMetaData>();
                    stage.id = StageId;
                    stage.locName = StageId;
                    stage.musicIdDefault = GameData.MusicId;
                    stage.blastzoneDistDown = stage.blastzoneDistUp = stage.blastzoneDistLeft = stage.blastzoneDistRight = 5f;
                    meta = ScriptableObject.CreateInstance<GameMetaData>();
                    meta.characterMetas = new[] { character };
                    meta.stageMetas = new[] { stage, ModelViewerScenes.StageMeta };
                }
                return meta;
            }
        }

        internal static GameObject Child(GameObject parent, string name, Vector3 at = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        // Adds components while the object is inactive, so Awake/OnEnable see the fields set.
        internal static T Inactive<T>(string name, Action<T> fill) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var c = go.AddComponent<T>();
            fill(c);
            go.SetActive(true);
            return c;
        }

        // The fighter: bones (the hand holds what it grabs, and hangs from a ledge), movement (walks off ledges instead
        // of stopping at them; reaches for a ledge up to 2 ahead and above, 1 behind and 0.5 below its middle, which a
        // ledge at its feet, as it stands, is not), controls, the standard moves, grabs, jumps, skins, the CPU that
        // drives it in a CPU slot, the custom calls of its air dash, tech and block, and the bank of what its special
        // throws.
        static GameAgent FighterPrefab(GameObject holder)
        {
            var go = Child(holder, CharId);
            var agent = Agent(go, CharId, 1f, new[] { FighterData.FighterMoveset() });
            var bones = go.GetComponent<GameAgentBones>();
            bones.syncBone = Child(bones.rotateBone.gameObject, "hand", new Vector3(0.8f, 1f, 0f)).transform;
            MenuScene.Set(go.GetComponent<GameAgentMovement>(), "config",
                new GameAgentMovement.Config { grabEdgeExtendFwd = 2f, grabEdgeExtendBack = 1f, grabEdgeExtendUp = 2f, grabEdgeExtendDown = 0.5f });
            go.AddComponent<GameAgentControls>();
            MenuScene.Set(go.AddComponent<GameAgentStandardInput>(), "moveStates",
                Array.ConvertAll(FighterData.MoveStates, m => new GameAgentStandardInput.MoveState { move = m.move, state = m.state }));
            go.AddComponent<GameAgentGrabs>();
            go.AddComponent<GameAgentSkins>();
            MenuScene.Set(go.AddComponent<GameAgentCPU>(), "moveset", FighterData.CPUMoves());
            ModelViewerScenes.AddToFighter(go);
            go.AddComponent<AirDashCC>();
            MenuScene.Set(go.AddComponent<TechingCC>(), "TechTimerID", FighterData.TechTimer);
            go.AddComponent<BlockCC>();
            MenuScene.Set(go.AddComponent<GameAgentCustomCalls>(), "customCallObjects", new[] { go });
            var bank = ScriptableObject.CreateInstance<GameAgentBank>();
            bank.ags = new[] { new GameAgentBank.IdAgent { id = "orb", ga = ProjectilePrefab(holder) } };
            agent.spawnAgents.banks = new[] { new GameAgentBankBank.IdBank { id = "special", bank = bank } };
            return agent;
        }

        // The special's projectile (an asset, as the other agents): no gravity or drag, so it keeps the speed its move
        // gives it; ProjectileCC turns it.
        static GameAgent ProjectilePrefab(GameObject holder)
        {
            var go = Child(holder, "proj_test");
            var agent = Agent(go, "proj_test", 0.25f, new[] { FighterData.ProjectileMoveset() });
            MenuScene.Set(go.GetComponent<GameAgentMovement>(), "config",
                new GameAgentMovement.Config { gravity = 0f, airDec = 0f, airFriction = 0f, minColH = 0.5f, minColW = 0.5f });
            MenuScene.Set(go.GetComponent<GameAgentCombat>(), "projectile", true);
            go.AddComponent<ProjectileCC>();
            MenuScene.Set(go.AddComponent<GameAgentCustomCalls>(), "customCallObjects", new[] { go });
            Player.RegisterResource("Agents/proj_test", agent);
            return agent;
        }

        // The prop that every item and the sports ball are (its moves in host/FighterData.cs); an item tells the CPU
        // what it is, a ball is the sports mode's.
        static GameAgent PropPrefab(GameObject holder, string id, bool ball)
        {
            var go = Child(holder, id);
            var agent = Agent(go, id, 0.4f, ball ? new[] { FighterData.PropMoveset(), FighterData.BallLayer() } : new[] { FighterData.PropMoveset() });
            MenuScene.Set(go.GetComponent<GameAgentMovement>(), "config", new GameAgentMovement.Config { minColH = 0.8f, minColW = 0.8f });
            MenuScene.Set(go.GetComponent<GameAgentCombat>(), "config", new GameAgentCombat.Config { weight = 40f });
            if (ball)
            {
                go.AddComponent<GameAgentSports>().isBall = true;
            }
            else
            {
                go.AddComponent<GameAgentItemInfo>().info = new GameCPUInfo.ItemInfo { activatedByThrow = true, weapon = true, interestWeight = 1f };
            }
            return agent;
        }

        // What fighter and prop share: bones (pos; rotate, mirrored by facing; the body at the given height, where
        // boxes sit), movement, the state machine over the moveset layers, attack props, hurt set, combat, data, jumps.
        static GameAgent Agent(GameObject go, string id, float height, TextAsset[] moveset)
        {
            var pos = Child(go, "pos").transform;
            var rotate = Child(pos.gameObject, "rotate").transform;
            var body = Child(rotate.gameObject, "body", new Vector3(0f, height, 0f)).transform;
            var agent = go.AddComponent<GameAgent>();
            agent.GameUniqueIdentifier = id;
            MenuScene.Set(go.AddComponent<GameAgentMovement>(), "moveConfig", new GameStage.MovementConfig { getParented = true, leaveEdges = true });
            var bones = go.AddComponent<GameAgentBones>();
            bones.posBone = pos;
            bones.rotateBone = rotate;
            bones.centerBone = body;
            bones.lookBone = body;
            bones.syncBone = body;
            MenuScene.Set(bones, "bones", new[] { body });
            MenuScene.Set(go.AddComponent<GameAgentStateMachine>(), "stateLayers", moveset);
            MenuScene.Set(go.AddComponent<GameAgentAttack>(), "atkPropLayers", new[] { FighterData.AttackProps() });
            go.AddComponent<GameAgentHurtset>();
            go.AddComponent<GameAgentCombat>();
            MenuScene.Set(go.AddComponent<GameAgentData>(), "dataLayers", new[] { FighterData.DataFloats() });
            go.AddComponent<GameAgentJumps>();
            return agent;
        }

        // One entry per item of the rules, each spawning the prop.
        static ItemMetaData ItemTable(GameAgent prop)
        {
            var table = ScriptableObject.CreateInstance<ItemMetaData>();
            table.items = new ItemMetaData.Item[(int)GameModeSetup.Items._ItemCount];
            for (int i = 0; i < table.items.Length; i++)
            {
                var item = (GameModeSetup.Items)i;
                table.items[i] = new ItemMetaData.Item { agent = prop, item = item, active = true, locName = "item_" + item, dontSpawnWhenSpawned = new GameModeSetup.Items[0] };
            }
            return table;
        }

        // The stage: a solid block whose top, x -10..10 at y 0, is the floor, with a ledge at each end; a platform at y
        // 4 over x -2..2; spawn points (of the first player or team, and of the second) left on the floor and above the
        // platform; the ground and platform as the CPU sees them; the sports goals, lines from under the floor to y 5
        // at x -9 (the left-hand team's) and x 9 (the right-hand team's), each scored through from the middle.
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
            MenuScene.Set(stage, "edges", Ledges(go, -10f, 10f));
            MenuScene.Set(stage, "parts", new[] { new GameAgentStage.StagePart { id = "platform", sources = new MonoStageSource[] { plat } } });
            var spawns = new[] { Child(go, "spawn0", new Vector3(-6f, 0.5f, 0f)).transform, Child(go, "spawn1", new Vector3(0f, 5f, 0f)).transform };
            stage.SpawnPoints = new[]
            {
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Single, index = 0, spawns = new[] { spawns[0] } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Single, index = 1, spawns = new[] { spawns[1] } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Team, index = 0, spawns = new[] { spawns[0] } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Team, index = 1, spawns = new[] { spawns[1] } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Respawn, spawns = new[] { Child(go, "respawn", new Vector3(0f, 2f, 0f)).transform } },
            };
            MenuScene.Set(stage, "cpuInfos", new[] { CPUInfo(go, StageCPUInfo.Type.Ground, -10f, 0f, 10f, -2f), CPUInfo(platform, StageCPUInfo.Type.Platform, -2f, 0f, 2f, 0f) });
            go.AddComponent<GameAgentSports>();
            Goal(go, false, new Vector3(-9f, -1f, 0f), new Vector3(-9f, 5f, 0f));
            Goal(go, true, new Vector3(9f, 5f, 0f), new Vector3(9f, -1f, 0f));
            return agent;
        }

        // The ledges at the two ends of a floor at y 0: the left end's is the left-hand ledge, the right end's the
        // right-hand one.
        internal static StageEdge[] Ledges(GameObject stage, float left, float right)
        {
            var ledges = new[] { Child(stage, "ledgeLeft", new Vector3(left, 0f, 0f)).AddComponent<StageEdge>(), Child(stage, "ledgeRight", new Vector3(right, 0f, 0f)).AddComponent<StageEdge>() };
            ledges[0].edgedirection = StageEdge.EdgeDirection.Left;
            ledges[1].edgedirection = StageEdge.EdgeDirection.Right;
            return ledges;
        }

        // A goal from edge a to edge b: a ball crossing it leftwards of the way from a to b scores.
        static void Goal(GameObject stage, bool rightHandTeam, Vector3 a, Vector3 b)
        {
            var hoop = Child(stage, rightHandTeam ? "goalRight" : "goalLeft").AddComponent<SportsHoop>();
            hoop.rightHandTeam = rightHandTeam;
            hoop.hoopEdgeA = Child(hoop.gameObject, "a", a).transform;
            hoop.hoopEdgeB = Child(hoop.gameObject, "b", b).transform;
        }

        static StageCPUInfo CPUInfo(GameObject part, StageCPUInfo.Type type, float left, float top, float right, float bottom)
        {
            var info = Child(part, type.ToString()).AddComponent<StageCPUInfo>();
            info.type = type;
            info.extents = new[] { Child(info.gameObject, "a", new Vector3(left, top, 0f)).transform, Child(info.gameObject, "b", new Vector3(right, bottom, 0f)).transform };
            return info;
        }

        // The GameInstance: FX and SFX banks, a camera point, the item table, the ball of every sport, a place for
        // recycled agents, and the blank visuals that training's hitbox view shows.
        static GameInstance GamePrefab(GameObject holder, GameAgent ball)
        {
            var go = Child(holder, "game");
            var game = go.AddComponent<GameInstance>();
            MenuScene.Set(game.fx, "localFX", go.AddComponent<GameFXBank>());
            MenuScene.Set(game.fx, "spawnFXLayers", new GameFXBank[0]);
            game.sfxhandler.sfx = go.AddComponent<GameSFXBank>();
            game.items.itemMeta = Items;
            game.sports.soccerBall = game.sports.rugbyBall = game.sports.basketBall = game.sports.dodgeBall = game.sports.medicineBall = ball;
            var cam = Child(go, "camera").AddComponent<GameCameraPoint>();
            cam.cam = cam.transform;
            cam.punchPt = Child(cam.gameObject, "punch").transform;
            cam.renderCam = cam.punchPt.gameObject.AddComponent<Camera>();
            MenuScene.Set(game.camerasystem, "camPt", cam);
            // The pool's holder: off, so that the agents parked in it are hidden.
            var hidden = Child(go, "hidden");
            hidden.SetActive(false);
            game.agentrecycling.hideAgents = hidden.transform;
            game.hitboxvisuals.parent = Child(go, "hitboxes").transform;
            var hitbox = Child(holder, "HitboxVisual").AddComponent<HitboxVisual>();
            hitbox.ren = hitbox.gameObject.AddComponent<SkinnedMeshRenderer>();
            game.hitboxvisuals.hv_prefab = hitbox;
            var rect = Child(holder, "RectVisual").AddComponent<RectVisual>();
            rect.ren = rect.gameObject.AddComponent<MeshRenderer>();
            game.hitboxvisuals.rv_prefab = rect;
            var text = Child(holder, "TextVisual").AddComponent<TextVisual>();
            text.text = text.gameObject.AddComponent<TMPro.TextMeshPro>();
            game.hitboxvisuals.tv_prefab = text;
            Player.RegisterResource("Prefabs/HitboxVisual", hitbox);
            Player.RegisterResource("Prefabs/RectVisual", rect);
            Player.RegisterResource("Prefabs/TextVisual", text);
            return game;
        }
    }
}
