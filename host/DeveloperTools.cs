// The developer tools that the developer scenes hold, built in code with no art: TestingPause as their runner's pause,
// TestingStartGameUI among the test UI of their matches, TestAchievements, a plain GameFX that DebugFX, VisualizeVFX
// and TestUpdater play, and the EventSystem that takes the keyboard for Unity's UI widgets (the model viewer's).
using Melvorio;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandIn;

namespace Host
{
    public static class DeveloperTools
    {
        // TestGame's tools: its runner's pause, its test UI (spawned with its match UI), the achievements filler, the
        // effect tools and the event system.
        public static void AddTo(TestGame test, GameStartScript match)
        {
            SetPause(match.runner);
            test.spawnTestUI = true;
            test.testUI = new GameUIObject[] { StartGameUI() };
            var tools = new GameObject("DeveloperTools");
            tools.SetActive(false);
            tools.AddComponent<TestAchievements>().gmd = match.gmd;
            var fx = tools.AddComponent<GameFX>();
            tools.AddComponent<DebugFX>().fx = fx;
            tools.AddComponent<VisualizeVFX>().vfxRef = fx;
            tools.AddComponent<TestUpdater>().TestFx = new[] { fx };
            tools.SetActive(true);
            AddEventSystem(null);
        }

        // TestingPause: the paused root with the instructions (Yes starts frame stepping, holding No ends the game) and
        // the frame stepping text (Return runs one frame, holding it goes back to the instructions).
        public static void SetPause(GameRunner runner)
        {
            var holder = new GameObject("TestingPausePrefab");
            holder.SetActive(false);
            var pause = MenuScene.Child(holder, "TestingPause").AddComponent<TestingPause>();
            pause.pausedObject = MenuScene.Child(pause.gameObject, "Paused");
            pause.pausedObject.SetActive(false);
            pause.instructionsObject = Text(pause.pausedObject, "Instructions",
                "PAUSED\n\nmenuYes: step frame by frame\nhold menuNo: end the game\nmenuStart: resume");
            pause.fbfObject = Text(pause.pausedObject, "FrameByFrame", "FRAME BY FRAME\n\nmenuStart: next frame\nhold menuStart: back to the instructions");
            pause.fbfObject.SetActive(false);
            Player.RegisterResource("Prefabs/TestingPause", pause);
            Object.Destroy(holder);
            runner.SetPausePrefab(pause);
        }

        static GameObject Text(GameObject parent, string name, string text)
        {
            var go = MenuScene.Child(parent, name);
            go.AddComponent<TextMeshProUGUI>().text = text;
            return go;
        }

        // TestingStartGameUI: the match's start banner, its animation a blank clip of two seconds played once.
        public static TestingStartGameUI StartGameUI()
        {
            var holder = new GameObject("TestingStartGameUIPrefab");
            holder.SetActive(false);
            var ui = MenuScene.Child(holder, "TestingStartGameUI").AddComponent<TestingStartGameUI>();
            ui.anchor = GameUI.Anchor.mid;
            ui.anim = ui.gameObject.AddComponent<Animation>();
            ui.anim.AddClip(new AnimationClip { name = "start", length = 2f }, "start");
            ui.animId = "start";
            ui.AnimScale = 1f;
            Player.RegisterResource("Prefabs/TestingStartGameUI", ui);
            Object.Destroy(holder);
            return ui;
        }

        // The scene's EventSystem with its StandaloneInputModule, the first selected object given.
        public static EventSystem AddEventSystem(GameObject firstSelected)
        {
            var go = new GameObject("EventSystem");
            go.SetActive(false);
            var system = go.AddComponent<EventSystem>();
            system.firstSelectedGameObject = firstSelected;
            go.AddComponent<StandaloneInputModule>();
            go.SetActive(true);
            return system;
        }
    }
}
