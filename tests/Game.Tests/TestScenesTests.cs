using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Melvorio;
using Photon.Pun;
using SlapNetwork.STUN.Test;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The game's developer scenes, opened as the program opens them with --scene (Host.Program.Start with the
    /// scene's name) and driven by the keyboard the way their MonoBehaviours read it.
    /// </summary>
    public class TestScenesTests
    {
        static void Open(string scene)
        {
            Player.Reset();
            InputFeed.Reset();
            Player.PersistentDataPath = Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Controllers.ClearControllers();
            Host.Program.Start(scene);
            // The scene loads on the first frame.
            Player.Frame();
        }

        // Frames at the player's pace, 60 a second, until done.
        static void RunUntil(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            for (int frame = 0; !done(); frame++)
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "gave up after " + seconds + " s");
                while (clock.Elapsed.TotalSeconds < frame / 60.0)
                    Thread.Sleep(1);
                Player.Frame();
            }
        }

        // A key pressed for two frames, after a few frames of none: the menus take a press from a frame of none.
        static void Press(KeyCode key)
        {
            for (int i = 0; i < 5; i++)
                Player.Frame();
            InputFeed.SetKey(key, true);
            Player.Frame();
            Player.Frame();
            InputFeed.SetKey(key, false);
            Player.Frame();
        }

        [Fact]
        public void TestOnlineConnectsAndOpensALobbyOfItsOwn()
        {
            Open(Host.TestScenes.TestOnline);
            var test = UnityEngine.Object.FindObjectOfType<TestOnline>();
            try
            {
                RunUntil(() => test.setupTextLeftHand.text.Contains("Create new lobby"), 15);
                Press(KeyCode.Space);
                RunUntil(() => test.setupTextLeftHand.text.Contains("Press Start to create lobby"), 5);
                Press(KeyCode.Return);
                // The lobby idles with its one member, this user, listed on the right.
                RunUntil(() => test.setupTextLeftHand.text.Contains("Search for any match") && test.setupTextRightHand.text.Contains("Idle"), 10);
                Assert.True(test.lobby.LobbyValidated);
                Assert.True(test.lobby.TryGetLobbies(out SlapNetLobbyListings lobbies) && lobbies.Joined);
                Assert.Single(test.lobby.GetLobbyMembers(), test.lobby.User);
            }
            finally
            {
                test.lobby.DisconnectFromMatchmaking();
                RunUntil(() => !PhotonNetwork.IsConnected, 5);
            }
        }

        [Fact]
        public void TwoP2PTestersFindEachOtherAtTheRendezvousServerAndConnect()
        {
            Open(Host.TestScenes.P2PTester);
            var a = UnityEngine.Object.FindObjectOfType<P2PTestRunner>();
            var b = Host.TestScenes.BuildP2PTester();
            var text = typeof(P2PTestRunner).GetField("_texts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Func<P2PTestRunner, string> log = r => ((UnityEngine.UI.Text)text.GetValue(r)).text ?? "";
            try
            {
                RunUntil(() => log(a).Contains("<color=lime>Got connection to user") && log(b).Contains("<color=lime>Got connection to user"), 20);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(a.gameObject);
                UnityEngine.Object.DestroyImmediate(b.gameObject);
            }
        }
    }
}
