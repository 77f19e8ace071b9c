// The game's developer scenes, opened with --scene NAME, built in code the way each scene holds them: the scene's
// MonoBehaviour with the fields it reads, the objects they point at, and no art.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using Melvorio;
using SlapNetwork.Impl;
using SlapNetwork.STUN.Test;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Object = UnityEngine.Object;

namespace Host
{
    public static class TestScenes
    {
        public const string TestGame = "TestGame", TestReplays = "TestReplays", TestArcade = "TestArcade", TestOnline = "TestOnline",
            P2PTester = "P2PTester", PerformanceScene = "PerformanceScene";

        public static void Register()
        {
            Player.RegisterScene(TestGame, () => BuildTestGame());
            Player.RegisterScene(TestReplays, () => BuildTestReplays());
            Player.RegisterScene(TestArcade, () => BuildTestArcade());
            Player.RegisterScene(P2PTester, () => BuildP2PTester());
            Player.RegisterScene(TestOnline, () => BuildTestOnline());
            Player.RegisterScene(PerformanceScene, () => BuildPerformanceScene());
            ModelViewerScenes.Register();
            OnlineTestScenes.Register();
            // The fighters that PerformanceScene plays are named by its own list: each id loads the match's fighter.
            foreach (string id in PerformanceFighters(new PerformanceScene()))
            {
                MatchData.RegisterFighterAs("char_" + id, "skin_" + id + "_default");
            }
        }

        // The match objects that a scene holds (runners, mode setup, metadata, the in-match and game-end UI, the
        // results runner), the systems and the data it loads from Resources: those of the menu scene, built by its
        // builders, with the menu's own behaviours switched off before they start, since these scenes start their
        // matches themselves.
        public static GameStartScript MatchObjects()
        {
            MenuSystem menu = MenuScene.Build();
            ModelViewerScenes.AddTo(menu.sharedState.gameStartScript.modesetup);
            foreach (var behaviour in menu.GetComponents<MonoBehaviour>())
            {
                behaviour.enabled = false;
            }
            return menu.sharedState.gameStartScript;
        }

        // TestGame: TestGame with its setup menu text, the background behind it, a portrait a player, and the
        // match objects; it starts from the default mode and item rules.
        public static TestGame BuildTestGame()
        {
            var match = MatchObjects();
            var go = new GameObject("TestGame");
            go.SetActive(false);
            var test = go.AddComponent<TestGame>();
            test.gmd = match.gmd;
            test.runner = match.runner;
            test.modesetup = match.modesetup;
            test.setupmenu = MenuScene.Child(go, "SetupMenu");
            test.setupText = MenuScene.Child(test.setupmenu, "SetupText").AddComponent<TMPro.TextMeshPro>();
            test.background = MenuScene.Child(go, "Background");
            test.portraits = new TestingPortrait[test.playerCount];
            for (int i = 0; i < test.portraits.Length; i++)
            {
                test.portraits[i] = Portrait(test.setupmenu, "Portrait" + i);
            }
            test.spawnUI = match.spawnUIarr;
            test.spawnGameEndUI = match.spawnGameEndUI;
            test.results = match.results;
            test.modeConfigDefault = GameModeSetup.ModeConfig.Default;
            test.itemConfigDefault = GameModeSetup.ItemConfig.Default;
            DeveloperTools.AddTo(test, match);
            go.SetActive(true);
            return test;
        }

        // TestReplays: TestReplays with its list text, the preview view (its texts, a portrait a player and the
        // stage's), and the match objects.
        public static TestReplays BuildTestReplays()
        {
            var match = MatchObjects();
            var go = new GameObject("TestReplays");
            go.SetActive(false);
            var test = go.AddComponent<TestReplays>();
            test.gmd = match.gmd;
            test.runner = match.runner;
            test.modesetup = match.modesetup;
            test.setupmenu = MenuScene.Child(go, "SetupMenu");
            test.setupText = MenuScene.Child(test.setupmenu, "SetupText").AddComponent<TextMesh>();
            test.spawnUI = match.spawnUIarr;
            test.spawnGameEndUI = match.spawnGameEndUI;
            var view = MenuScene.Child(test.setupmenu, "View");
            test.view = view.AddComponent<TestReplaysView>();
            test.view.characterIds = MenuScene.Child(view, "CharacterIds").AddComponent<TextMesh>();
            test.view.onlineNames = MenuScene.Child(view, "OnlineNames").AddComponent<TextMesh>();
            test.view.stage = MenuScene.Child(view, "Stage").AddComponent<TextMesh>();
            test.view.time = MenuScene.Child(view, "Time").AddComponent<TextMesh>();
            test.view.portraits = new TestingPortrait[4];
            for (int i = 0; i < 4; i++)
            {
                test.view.portraits[i] = Portrait(view, "Portrait" + i);
            }
            test.view.stageportrait = Portrait(view, "StagePortrait");
            go.SetActive(true);
            return test;
        }

        // TestArcade: TestArcade with the arcade's matches, its list text, the arcade dialogue UI (which adds the match
        // UI once its dialogue is done) and the match objects, whose mode setup holds the arcade mode.
        public static TestArcade BuildTestArcade()
        {
            var match = MatchObjects();
            var go = new GameObject("TestArcade");
            go.SetActive(false);
            var test = go.AddComponent<TestArcade>();
            test.arcadeMatches = ArcadeData.MatchAssets(match.gmd);
            test.gmd = match.gmd;
            test.runner = match.runner;
            test.modesetup = match.modesetup;
            test.setupmenu = MenuScene.Child(go, "SetupMenu");
            test.setupText = MenuScene.Child(test.setupmenu, "SetupText").AddComponent<TextMesh>();
            test.spawnUI = new GameUIObject[0];
            test.spawnArcadeDialogueUI = Resources.Load<ArcadeDialogueUI>("Prefabs/ArcadeDialogueUI");
            test.spawnGameEndUI = match.spawnGameEndUI;
            go.SetActive(true);
            return test;
        }

        // PerformanceScene: PerformanceScene with its setup canvas (the settings rows, each with its highlight and its
        // buttons or selector; the fighters' four selectors; a stage button, with its highlight, for each stage, which
        // starts the test there; the loading panel), the FPS and results panels with their texts, and the match objects.
        public static PerformanceScene BuildPerformanceScene()
        {
            var match = MatchObjects();
            var go = new GameObject("PerformanceScene");
            go.SetActive(false);
            var test = go.AddComponent<PerformanceScene>();
            // Its metadata, which the match's HUD reads too: the match's, with the fighter also under each id of the
            // scene's list.
            test.gmd = Object.Instantiate(match.gmd);
            test.gmd.characterMetas = match.gmd.characterMetas.Concat(PerformanceFighters(test).Select(id => FighterAs(match.gmd.characterMetas[0], id))).ToArray();
            MenuScene.Set(match.spawnUIarr.OfType<InGameUIScript>().Single(), "metadata", test.gmd);
            test.runner = match.runner;
            test.modesetup = match.modesetup;
            test.spawnUI = match.spawnUIarr;
            test.spawnGameEndUI = match.spawnGameEndUI;
            test.results = match.results;
            test.stage = match.gmd.stageMetas[0];
            test.modeConfigDefault = GameModeSetup.ModeConfig.Default;
            var canvas = MenuScene.Child(go, "SetupCanvas");
            test.setupCanvas = canvas.AddComponent<Canvas>();
            test.SettingsPanel = MenuScene.Child(canvas, "SettingsPanel");
            test.SettingsOptions = MenuScene.Child(test.SettingsPanel, "SettingsOptions");
            var rows = Array.ConvertAll(new[] { "Characters", "CPU", "MinuteTest", "AA", "PauseFPS", "TVResolution", "HandheldResolution" }, name =>
            {
                var row = MenuScene.Child(test.SettingsOptions, name);
                MenuScene.Child(row, "Highlight");
                return row;
            });
            test.AmountCharactersButtons = MenuScene.Child(rows[0], "AmountCharactersButtons");
            for (int i = 0; i <= 4; i++)
            {
                MenuScene.Child(test.AmountCharactersButtons, i.ToString()).AddComponent<Image>();
            }
            test.CPUActiveButton1 = PerformanceButton(rows[1], "On");
            test.CPUActiveButton2 = PerformanceButton(rows[1], "Off");
            test.MinuteTestButton1 = PerformanceButton(rows[2], "On");
            test.MinuteTestButton2 = PerformanceButton(rows[2], "Off");
            test.AAButton1 = PerformanceButton(rows[3], "Off");
            test.AAButton2 = PerformanceButton(rows[3], "2x");
            test.AAButton3 = PerformanceButton(rows[3], "4x");
            test.AAButton4 = PerformanceButton(rows[3], "8x");
            test.PauseFPSSelector = Selector(rows[4], "PauseFPSSelector");
            test.TVResolutionSelector = Selector(rows[5], "TVResolutionSelector");
            test.HandheldResolutionSelector = Selector(rows[6], "HandheldResolutionSelector");
            test.CharactersPanel = MenuScene.Child(canvas, "CharactersPanel");
            test.CharacterSelectors = MenuScene.Child(test.CharactersPanel, "CharacterSelectors");
            for (int i = 0; i < 4; i++)
            {
                Selector(test.CharacterSelectors, "CharacterSelector" + i);
            }
            test.StagesPanel = MenuScene.Child(canvas, "StagesPanel");
            test.StageButtons = MenuScene.Child(test.StagesPanel, "StageButtons");
            // The stages that the game offers; hidden ones, such as the model viewer's, stay off the list.
            foreach (StageMetaData stage in match.gmd.GetValidStages())
            {
                var button = PerformanceButton(test.StageButtons, stage.id);
                MenuScene.Child(button.gameObject, "Highlight");
                button.onClick.AddListener(() => test.StartTest(stage.id));
            }
            test.LoadingPanel = MenuScene.Child(canvas, "LoadingPanel");
            test.FPSMenu = MenuScene.Child(go, "FPSMenu");
            test.FPSText = MenuScene.Child(test.FPSMenu, "FPSText").AddComponent<Text>();
            test.FPSLowestText = MenuScene.Child(test.FPSMenu, "FPSLowestText").AddComponent<Text>();
            test.TimeLeftText = MenuScene.Child(test.FPSMenu, "TimeLeftText").AddComponent<Text>();
            test.ResultsPanel = MenuScene.Child(go, "ResultsPanel");
            test.ResultsText = MenuScene.Child(test.ResultsPanel, "ResultsText").AddComponent<Text>();
            go.SetActive(true);
            return test;
        }

        // The ids of the fighters that PerformanceScene plays, from its own list.
        static string[] PerformanceFighters(PerformanceScene scene)
        {
            return (string[])typeof(PerformanceScene).GetField("CharactersID", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scene);
        }

        // A fighter's metadata under the list's id and its default skin's.
        static CharacterMetaData FighterAs(CharacterMetaData fighter, string id)
        {
            var meta = Object.Instantiate(fighter);
            meta.id = "char_" + id;
            meta.skins[0].id = "skin_" + id + "_default";
            return meta;
        }

        // A button tinted by its image.
        static Button PerformanceButton(GameObject parent, string name)
        {
            var go = MenuScene.Child(parent, name);
            var button = go.AddComponent<Button>();
            button.image = go.AddComponent<Image>();
            return button;
        }

        // A selector: its image, holding the text that shows the choice.
        static GameObject Selector(GameObject parent, string name)
        {
            var go = MenuScene.Child(parent, name);
            var image = MenuScene.Child(go, "Image");
            image.AddComponent<Image>();
            MenuScene.Child(image, "Text").AddComponent<Text>();
            return go;
        }

        // A portrait: the texture it loads from Resources, shown on a renderer's main texture.
        static TestingPortrait Portrait(GameObject parent, string name)
        {
            var go = MenuScene.Child(parent, name);
            var portrait = go.AddComponent<TestingPortrait>();
            portrait.resTex = go.AddComponent<ResourceTextureMB>();
            portrait.r = go.AddComponent<MeshRenderer>();
            portrait.texId = "_MainTex";
            return portrait;
        }

        // TestOnline: TestOnline and its TestOnlineLobby, which connects through the game's network service, the
        // left and right text of its menu under the visible root, a background, and the match objects.
        public static TestOnline BuildTestOnline()
        {
            var match = MatchObjects();
            var go = new GameObject("TestOnline");
            go.SetActive(false);
            var test = go.AddComponent<TestOnline>();
            test.lobby = go.AddComponent<TestOnlineLobby>();
            test.runner = match.onlineRunner;
            test.modesetup = match.modesetup;
            test.gmd = match.gmd;
            test.visibility = MenuScene.Child(go, "Visibility");
            test.setupTextLeftHand = MenuScene.Child(test.visibility, "LeftHand").AddComponent<TextMesh>();
            test.setupTextRightHand = MenuScene.Child(test.visibility, "RightHand").AddComponent<TextMesh>();
            test.background = MenuScene.Child(go, "Background");
            test.spawnUI = match.spawnUIarr;
            test.spawnGameEndUI = match.spawnGameEndUI;
            test.results = match.results;
            go.SetActive(true);
            return test;
        }

        // P2PTester: P2PTestRunner with its log text, and the message pump that times out its connection requests.
        // The rendezvous server it posts to is started here when the p2p-test-server setting points at this
        // machine and no other process serves it yet.
        public static P2PTestRunner BuildP2PTester()
        {
            var url = (string)typeof(P2PTest.P2PTester).GetField("testAddress", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            if (PointsHere(url) && P2PTestServer.P2PTestServerStandIn.Start(url) != null)
            {
                Debug.Log("P2P test server stand-in serves " + url);
            }
            SlapNetMessagePump.EnsureInstance();
            var go = new GameObject("P2PTestRunner");
            go.SetActive(false);
            var runner = go.AddComponent<P2PTestRunner>();
            MenuScene.Set(runner, "_texts", MenuScene.Child(go, "Text").AddComponent<UnityEngine.UI.Text>());
            go.SetActive(true);
            return runner;
        }

        static bool PointsHere(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            return uri.IsLoopback || (IPAddress.TryParse(uri.Host, out IPAddress ip) && IPAddress.IsLoopback(ip));
        }
    }
}
