// The game's two-copy online test scenes, opened with --scene NAME, built in code the way each scene holds them: the
// scene's MonoBehaviour and the message line it copies for each line it prints. Two processes open the same scene:
// TestOnlineLobbyFlow's editor copy (the one started with --editor) drives the player's copy, and TestOnlineMultiLobby's
// copy started with the "test-server" setting drives the others.
using Melvorio.Test;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;

namespace Host
{
    public static class OnlineTestScenes
    {
        public const string TestOnlineLobbyFlow = "TestOnlineLobbyFlow", TestOnlineMultiLobby = "TestOnlineMultiLobby";

        public static void Register()
        {
            Player.RegisterScene(TestOnlineLobbyFlow, () => Build<TestOnlineLobbyFlow>((test, line) => test.msgText = line));
            Player.RegisterScene(TestOnlineMultiLobby, () => Build<TestOnlineMultiLobby>((test, line) => test.msgText = line));
        }

        // The test on its canvas, with the hidden line of text that it copies for each message.
        static T Build<T>(System.Action<T, Text> setLine) where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            var test = go.AddComponent<T>();
            var canvas = MenuScene.Child(go, "Canvas");
            canvas.AddComponent<Canvas>();
            setLine(test, MenuScene.Child(canvas, "Message").AddComponent<Text>());
            go.SetActive(true);
            return test;
        }
    }
}
