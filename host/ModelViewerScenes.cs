// The model viewer, built in code with no art: the ModelViewer mode on the mode setup with its UI prefab (ModelViewerUI
// with the widgets it reads, each wired to the method the scene calls), the fighter's model viewer moves, its camera
// info and its held pose, the stage_modelviewer stage; and the developer scenes TestModelViewer (dropdowns of the
// fighter, skin and colour, and the button that starts the viewer), ModelViewer and ModelViewer2 (the capture tools,
// the fighter in their containers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melvorio;
using Melvorio.BulkSerialize;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityStandIn;
using Object = UnityEngine.Object;

namespace Host
{
    public static class ModelViewerScenes
    {
        public const string TestModelViewer = "TestModelViewer", ModelViewer = "ModelViewer", ModelViewer2 = "ModelViewer2",
            StageId = "stage_modelviewer";

        // The scenes and the stage, registered at the start after the match data.
        public static void Register()
        {
            Player.RegisterScene(TestModelViewer, () => BuildTestModelViewer());
            Player.RegisterScene(ModelViewer, () => BuildModelViewer());
            Player.RegisterScene(ModelViewer2, () => BuildModelViewer2());
            var holder = new GameObject("ModelViewerPrefabs");
            holder.SetActive(false);
            var stage = StagePrefab(holder);
            Player.RegisterResource("Agents/" + StageId, stage);
            Player.RegisterScene(StageId, () => MatchData.Inactive<LoadedAgent>("LoadedAgent", la => { la.agentId = StageId; la.agentPrefab = stage; }));
            MatchData.otherIds += $"{StageId}: {StageId}\n";
        }

        static StageMetaData stageMeta;

        // The stage's metadata, in the game's list but hidden from the stage select: blast zones well past the places
        // that the viewer moves the fighters to.
        public static StageMetaData StageMeta
        {
            get
            {
                if (stageMeta == null)
                {
                    stageMeta = ScriptableObject.CreateInstance<StageMetaData>();
                    stageMeta.id = StageId;
                    stageMeta.locName = StageId;
                    stageMeta.musicIdDefault = GameData.MusicId;
                    stageMeta.hide = true;
                    stageMeta.blastzoneDistLeft = stageMeta.blastzoneDistRight = 10f;
                    stageMeta.blastzoneDistUp = 20f;
                    stageMeta.blastzoneDistDown = 6f;
                }
                return stageMeta;
            }
        }

        // The stage: a floor from x -17 to 17 at y 0 (its ends the ledges that the viewer's Edge mode goes to), the
        // platform's model (MainPlatform, which the Hide Platform toggle hides), a ledge at y -8 under it where the
        // viewer parks the helper, and the two fighters' spawn points.
        static GameAgent StagePrefab(GameObject holder)
        {
            var go = MatchData.Child(holder, StageId);
            go.AddComponent<PolygonCollider2D>().points = new[] { new Vector2(-17f, 0f), new Vector2(17f, 0f), new Vector2(17f, -2f), new Vector2(-17f, -2f) };
            var floor = go.AddComponent<PolygonStageSource>();
            floor.pcss = new PolygonColliderStageSource { type = StageLine.WallType.ANY };
            MatchData.Child(go, "MainPlatform").AddComponent<MeshRenderer>();
            var wait = MatchData.Child(go, "HelperWait", new Vector3(0f, -8f, 0f));
            wait.AddComponent<PolygonCollider2D>().points = new[] { new Vector2(-3f, 0f), new Vector2(3f, 0f), new Vector2(3f, -1f), new Vector2(-3f, -1f) };
            var ledge = wait.AddComponent<PolygonStageSource>();
            ledge.pcss = new PolygonColliderStageSource { type = StageLine.WallType.ANY };
            var agent = go.AddComponent<GameAgent>();
            agent.GameUniqueIdentifier = StageId;
            var stage = go.AddComponent<GameAgentStage>();
            MenuScene.Set(stage, "stageSources", new MonoStageSource[] { floor, ledge });
            MenuScene.Set(stage, "edges", MatchData.Ledges(go, -17f, 17f));
            stage.SpawnPoints = new[]
            {
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Single, index = 0, spawns = new[] { MatchData.Child(go, "spawn0", new Vector3(-3f, 0.5f, 0f)).transform } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Single, index = 1, spawns = new[] { MatchData.Child(go, "spawn1", new Vector3(3f, 0.5f, 0f)).transform } },
                new GameStage.StageSpawn { spawnType = GameStage.SpawnPointType.Respawn, spawns = new[] { MatchData.Child(go, "respawn", new Vector3(0f, 2f, 0f)).transform } },
            };
            return agent;
        }

        // What the viewer reads on the fighter: its moves (GameAgentCPU.modelViewerData), its camera info, and the
        // layer of its held pose, "winner", that the viewer's winner move puts it in until Cancel.
        public static void AddToFighter(GameObject fighter)
        {
            fighter.GetComponent<GameAgentCPU>().modelViewerData = Moves();
            MenuScene.Set(fighter.AddComponent<GameAgentCameraInfo>(), "baseconfig",
                new GameAgentCameraInfo.Config { activeInclude = true, centerRadius = 3f, trackLastGrounded = true });
            var machine = fighter.GetComponent<GameAgentStateMachine>();
            var layers = (TextAsset[])typeof(GameAgentStateMachine).GetField("stateLayers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(machine);
            var w = new Writer();
            w.AddInt(1);
            new GameAgentStateMachine.IdState
            {
                id = GameAgentStateMachine.WinnerId,
                state = new AgentState { timeline = new[] { new AgentState.TimedAction { frame = 0, action = new SAEndAttack() } } },
            }.WriteSerial(w);
            MenuScene.Set(machine, "stateLayers", layers.Append(new TextAsset(w.GetString())).ToArray());
        }

        // The fighter's moves in the viewer, each with the state it is listed in and its input by frame (the last
        // entry's frame is the move's length): from idle a still frame, the jab, a turn, the jump, the grab (pressed
        // once a fighter that the viewer moved has landed again), the guard, the strong, the special and the winner
        // pose; the throw from the hold; the escape (jump) from being held; getting up (up) from the ledge (letting go
        // isn't listed: the viewer's stage has nothing below to land on) and when down; and the techs (defend while
        // launched) that the viewer plays by itself.
        static MVMovesetData Moves()
        {
            var moves = ScriptableObject.CreateInstance<MVMovesetData>();
            moves.weakestSinglehitMove = "jab";
            moves.Moves = new List<MVMovesetData.Move>
            {
                Move("idle", "idle", In(0), In(1)),
                Move("jab", "idle", In(0, attack: true), In(2), In(24)),
                Move("turn around", "idle", In(0, dir: 4), In(2), In(4)),
                Move("jump", "idle", In(0, jump: true), In(8), In(60)),
                Move("grab", "idle", In(0), In(8, attack: true, defend: true), In(12), In(32)),
                Move("guard", "idle", In(0, defend: true), In(30)),
                Move("strong", "idle", In(0, strong: true), In(2), In(30)),
                Move("special", "idle", In(0, special: true), In(2), In(30)),
                Move("throw", GameAgentStateMachine.GrabbingMoveId, In(0, attack: true), In(2), In(24)),
                Move("escape", "grabbedidle", In(0, jump: true), In(2), In(20)),
                Move("get up", GameAgentStateMachine.GrabEdgeMoveID, In(0, dir: 8), In(2), In(45)),
                Move("get up", "down", In(0, dir: 8), In(2), In(24)),
                new MVMovesetData.Move { name = "winner", fromState = "idle", specialState = GameAgentStateMachine.WinnerId },
                Move("int tech", GameAgentStateMachine.FlyMoveID, In(0, defend: true), In(2), In(20)),
                Move("int tech forward", GameAgentStateMachine.FlyMoveID, In(0, dir: 6, defend: true), In(2), In(20)),
                Move("int tech backward", GameAgentStateMachine.FlyMoveID, In(0, dir: 4, defend: true), In(2), In(20)),
            };
            return moves;
        }

        static MVMovesetData.Move Move(string name, string from, params MVMovesetData.Move.Input[] inputs)
        {
            return new MVMovesetData.Move { name = name, fromState = from, inputs = inputs.ToList() };
        }

        static MVMovesetData.Move.Input In(int frame, int dir = 5, bool attack = false, bool jump = false, bool defend = false,
            bool strong = false, bool special = false)
        {
            return new MVMovesetData.Move.Input { atFrame = frame, dir = dir, attack = attack, jump = jump, defend = defend, strong = strong, special = special };
        }

        // The mode setup's ModelViewer mode, with its UI prefab.
        public static void AddTo(GameModeSetup modes)
        {
            modes.modelviewer = new GameObject("modelviewer").AddComponent<GameModeModelViewer>();
            modes.modelviewer._uiPrefab = UIPrefab();
        }

        // The viewer's UI: the move panel (the move dropdown, previous, play and next, the count and the move's
        // status); below it the sub-container (cancel, the mode dropdown, the teleports, the mode's status, and the
        // settings, run all and custom list buttons); the run-all panel (its cancel), the custom list panel (its
        // dropdowns, add, remove, clear, run, back, and the list) and the settings panel (auto play, hide the UI,
        // hide the platform, back to the selector).
        static ModelViewerUI UIPrefab()
        {
            var holder = new GameObject("ModelViewerUIPrefab");
            holder.SetActive(false);
            var root = MenuScene.Child(holder, "ModelViewerUI");
            root.AddComponent<Canvas>();
            var ui = root.AddComponent<ModelViewerUI>();
            ui.container = MenuScene.At(root, "Container", -700, 0).GetComponent<RectTransform>();
            GameObject container = ui.container.gameObject;

            ui.MoveSelectUI = MenuScene.At(container, "MoveSelectUI", 0, 300);
            ui.DropdownAnimation = Dropdown(ui.MoveSelectUI, "MoveDropdown", 0, 0);
            ui.DropdownAnimation.onValueChanged.AddListener(ui.DropdownChanged);
            Click(ui.MoveSelectUI, "Prev", -150, -80, ui.SelectPrev);
            ui.playButton = Click(ui.MoveSelectUI, "Play", 0, -80, ui.PlayButton);
            Click(ui.MoveSelectUI, "Next", 150, -80, ui.SelectNext);
            ui.selection = Tmp(ui.MoveSelectUI, "Selection", 250, 0);
            ui.animationStatusLabel = Tmp(ui.MoveSelectUI, "AnimationStatusLabel", 0, 80);
            ui.animationStatusText = Tmp(ui.MoveSelectUI, "AnimationStatus", 0, 120);

            var sub = MenuScene.At(container, "SubContainer", 0, 0);
            ui.subContainer = sub.GetComponent<RectTransform>();
            ui.cancelButton = Click(sub, "Cancel", 0, 0, ui.Cancel);
            ui.DropdownMode = Dropdown(sub, "ModeDropdown", 0, -80, "Stand", "Edge", "Down", "Grabbed", "Grab");
            ui.DropdownMode.onValueChanged.AddListener(Wired<TMP_Dropdown, int>(ui.DropdownMode, ModeChanged));
            ui.teleportButtons = new[]
            {
                Click(sub, "Stand", -225, -160, ui.Stand), Click(sub, "Edge", -75, -160, ui.Edge),
                Click(sub, "Down", 75, -160, ui.Down), Click(sub, "Grabbed", 225, -160, ui.Grabbed),
            };
            ui.status = sub.AddComponent<Text>();
            Click(sub, "Settings", -150, -240, ui.ToggleSettingsPanel);
            var runAll = Click(sub, "RunAll", 0, -240, null);
            runAll.onClick.AddListener(Wired(runAll, RunAll));
            var customList = Click(sub, "CustomList", 150, -240, null);
            customList.onClick.AddListener(Wired(customList, ShowCustomList));

            ui.RunAllAnimationsUI = MenuScene.At(container, "RunAllAnimationsUI", 0, 300);
            Click(ui.RunAllAnimationsUI, "CancelRunAll", 0, 0, ui.CancelRunAll);

            ui.CustomListUI = MenuScene.At(container, "CustomListUI", 0, 300);
            ui.DropdownCustomList = Dropdown(ui.CustomListUI, "CustomDropdown", 0, 0);
            ui.DropdownModeCustomList = Dropdown(ui.CustomListUI, "CustomModeDropdown", 300, 0, "Stand", "Edge", "Down", "Grabbed", "Grab");
            ui.DropdownModeCustomList.onValueChanged.AddListener(Wired<TMP_Dropdown, int>(ui.DropdownModeCustomList, ModeChanged));
            Click(ui.CustomListUI, "Add", -150, -80, ui.AddToCustomList);
            Click(ui.CustomListUI, "Remove", 0, -80, ui.RemoveFromCustomList);
            Click(ui.CustomListUI, "Clear", 150, -80, ui.ClearList);
            Click(ui.CustomListUI, "Run", -75, -160, ui.RunCustomList);
            var back = Click(ui.CustomListUI, "Back", 75, -160, null);
            back.onClick.AddListener(Wired(back, HideCustomList));
            ui.AnimationListText = MenuScene.At(ui.CustomListUI, "AnimationList", 0, 100).AddComponent<Text>();

            ui.SettingsPanel = MenuScene.At(root, "SettingsPanel", 400, 0);
            Switch(ui.SettingsPanel, "AutoPlay", 0, 80, true, AutoPlay);
            Switch(ui.SettingsPanel, "HideUI", 0, 0, true, HideUI);
            Switch(ui.SettingsPanel, "HidePlatform", 0, -80, false, HidePlatform);
            Click(ui.SettingsPanel, "ReturnToSelector", 0, -160, ui.ReturnToSelector);
            Player.RegisterResource("Prefabs/ModelViewerUI", ui);
            Object.Destroy(holder);
            return ui;
        }

        static TMP_Text Tmp(GameObject parent, string name, float x, float y)
        {
            return MenuScene.At(parent, name, x, y).AddComponent<TextMeshProUGUI>();
        }

        static Button Click(GameObject parent, string name, float x, float y, UnityAction call)
        {
            var go = MenuScene.At(parent, name, x, y);
            var button = go.AddComponent<Button>();
            button.image = go.AddComponent<Image>();
            if (call != null)
            {
                button.onClick.AddListener(call);
            }
            return button;
        }

        static TMP_Dropdown Dropdown(GameObject parent, string name, float x, float y, params string[] options)
        {
            var dropdown = MenuScene.At(parent, name, x, y).AddComponent<TMP_Dropdown>();
            dropdown.AddOptions(options.ToList());
            return dropdown;
        }

        static void Switch(GameObject parent, string name, float x, float y, bool on, Action<Toggle, bool> call)
        {
            var toggle = MenuScene.At(parent, name, x, y).AddComponent<Toggle>();
            toggle.isOn = on;
            toggle.onValueChanged.AddListener(Wired(toggle, call));
        }

        // A call that the scene wires with an argument (the widget itself, or a fixed value): the widget holds it, so
        // in the copy that the mode makes of the prefab, the copied widget calls the copied viewer.
        static UnityAction<T> Wired<W, T>(W widget, Action<W, T> call) where W : Component
        {
            return (UnityAction<T>)Delegate.CreateDelegate(typeof(UnityAction<T>), widget, call.Method);
        }

        static UnityAction Wired<W>(W widget, Action<W> call) where W : Component
        {
            return (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), widget, call.Method);
        }

        static ModelViewerUI Viewer(Component widget) => widget.GetComponentInParent<ModelViewerUI>();

        static void ModeChanged(TMP_Dropdown mode, int value) => Viewer(mode).ModeChanged(mode);

        static void RunAll(Button button) => Viewer(button).RunAll();

        static void ShowCustomList(Button button) => Viewer(button).ToggleCustomListUI(true);

        static void HideCustomList(Button button) => Viewer(button).ToggleCustomListUI(false);

        static void AutoPlay(Toggle toggle, bool on) => Viewer(toggle).AutoPlayToggle(toggle);

        static void HideUI(Toggle toggle, bool on) => Viewer(toggle).HideUIToggle(toggle);

        static void HidePlatform(Toggle toggle, bool on) => Viewer(toggle).HidePlatform(toggle);

        // TestModelViewer: its setup canvas (the fighter, skin and colour dropdowns, the fighter's calling
        // CharacterChanges, and the start button calling StartTest), the model viewer's stage, the match objects
        // with the developer scenes' pause and test UI, and the event system, the fighter dropdown first selected.
        public static TestModelViewer BuildTestModelViewer()
        {
            var match = TestScenes.MatchObjects();
            DeveloperTools.SetPause(match.runner);
            var go = new GameObject("TestModelViewer");
            go.SetActive(false);
            var test = go.AddComponent<TestModelViewer>();
            test.gmd = match.gmd;
            test.runner = match.runner;
            test.modesetup = match.modesetup;
            test.spawnUI = match.spawnUIarr;
            test.spawnTestUI = true;
            test.testUI = new GameUIObject[] { DeveloperTools.StartGameUI() };
            test.spawnGameEndUI = match.spawnGameEndUI;
            test.results = match.results;
            test.stage = StageMeta;
            test.modeConfigDefault = GameModeSetup.ModeConfig.Default;
            var canvas = MenuScene.At(go, "SetupCanvas", 0, 0);
            test.setupCanvas = canvas.AddComponent<Canvas>();
            test.characterDropdown = Dropdown(canvas, "Character", 0, 200);
            test.characterDropdown.onValueChanged.AddListener(test.CharacterChanges);
            test.skinDropdown = Dropdown(canvas, "Skin", 0, 100);
            test.colorDropdown = Dropdown(canvas, "Color", 0, 0);
            Click(canvas, "Start", 0, -100, test.StartTest);
            go.SetActive(true);
            DeveloperTools.AddEventSystem(test.characterDropdown.gameObject);
            return test;
        }

        // A model of each colour of each fighter's skins, named by the colour, in a container of its own (at the root
        // without a parent): the fighter's prefab, with an animation holding the clips that ModelViewer2's animations play.
        static Transform[] Models(GameObject parent)
        {
            var models = new List<Transform>();
            foreach (var fighter in MatchData.Meta.characterMetas)
            {
                var prefab = Resources.Load<GameAgent>("Agents/" + fighter.id).gameObject;
                foreach (var colour in fighter.skins.SelectMany(s => s.locNames))
                {
                    var container = parent == null ? new GameObject(colour) : MatchData.Child(parent, colour);
                    var model = Object.Instantiate(prefab, container.transform);
                    var animation = model.AddComponent<Animation>();
                    foreach (var clip in Animations)
                    {
                        animation.AddClip(new AnimationClip { name = clip, length = 1f }, clip);
                    }
                    models.Add(container.transform);
                }
            }
            return models.ToArray();
        }

        static readonly string[] Animations = { "idle", "airattack" };

        // ModelViewer: its containers, each holding a model of the fighter; the folder it saves to is not set, so the
        // screenshots go to the data folder.
        public static ModelViewer BuildModelViewer()
        {
            var go = new GameObject("ModelViewer");
            go.SetActive(false);
            var viewer = go.AddComponent<ModelViewer>();
            MenuScene.Set(viewer, "characterContainers", Models(null));
            go.SetActive(true);
            return viewer;
        }

        // ModelViewer2: the fighter's models under Characters, the backdrops under Backdrops, the pose mode's stage,
        // the animations (each an MV_Animator named by the clip it plays), and the viewer with MV_CaptureAll and a
        // cycler for each: characters on Left/Right, animations on Up/Down, backdrops on PageUp/PageDown; its canvas
        // holds buttons for pose mode, replaying the animation, each cycler's previous and next, and rotating while
        // held (MV_HeldButton). The event system selects the pose mode button first.
        public static ModelViewer2 BuildModelViewer2()
        {
            var characters = new GameObject("Characters");
            Models(characters);
            var backdrops = new GameObject("Backdrops");
            MatchData.Child(backdrops, "Plain");
            MatchData.Child(backdrops, "Night");
            var pose = new GameObject("PoseMode");
            var animations = new GameObject("Animations");
            foreach (var clip in Animations)
            {
                MatchData.Child(animations, clip).AddComponent<MV_Animator>();
            }

            var go = new GameObject("ModelViewer2");
            go.SetActive(false);
            go.AddComponent<MV_CaptureAll>();
            var viewer = go.AddComponent<ModelViewer2>();
            MenuScene.Set(viewer, "characterContainer", characters.transform);
            MenuScene.Set(viewer, "backdropContainer", backdrops);
            MenuScene.Set(viewer, "poseModeContainer", pose);
            var canvas = MenuScene.At(go, "Canvas", 0, 0);
            MenuScene.Set(viewer, "canvas", canvas.AddComponent<Canvas>());
            var switchMode = Click(canvas, "SwitchMode", 0, 400, viewer.SwitchMode);
            Click(canvas, "ReplayAnimation", 0, 320, viewer.ReplayAnimation);
            var cyclers = new (string name, GameObject container, KeyCode next, KeyCode previous)[]
            {
                ("CharacterCycler", characters, KeyCode.RightArrow, KeyCode.LeftArrow),
                ("AnimationCycler", animations, KeyCode.DownArrow, KeyCode.UpArrow),
                ("BackdropCycler", backdrops, KeyCode.PageDown, KeyCode.PageUp),
            };
            for (int i = 0; i < cyclers.Length; i++)
            {
                var cycler = MatchData.Child(go, cyclers[i].name).AddComponent<MV_Cycler>();
                MenuScene.Set(cycler, "container", cyclers[i].container.transform);
                MenuScene.Set(cycler, "nextKey", cyclers[i].next);
                MenuScene.Set(cycler, "previousKey", cyclers[i].previous);
                Click(canvas, cyclers[i].name + "Prev", -100, 240 - 80 * i, cycler.Prev);
                Click(canvas, cyclers[i].name + "Next", 100, 240 - 80 * i, cycler.Next);
            }
            Held(canvas, "RotateCounter", -100, -80, viewer.RotateCounter);
            Held(canvas, "RotateClockwise", 100, -80, viewer.RotateClockwise);
            go.SetActive(true);
            DeveloperTools.AddEventSystem(switchMode.gameObject);
            return viewer;
        }

        // A button that calls while Submit holds it down.
        static void Held(GameObject parent, string name, float x, float y, UnityAction call)
        {
            var button = Click(parent, name, x, y, null);
            var held = new Button.ButtonClickedEvent();
            held.AddListener(call);
            MenuScene.Set(button.gameObject.AddComponent<MV_HeldButton>(), "onHeld", held);
        }
    }
}
