// The game's developer scenes, opened with --scene NAME, built in code the way each scene holds them: the scene's
// MonoBehaviour with the fields it reads, the objects they point at, and no art.
using System;
using System.Net;
using System.Reflection;
using SlapNetwork.Impl;
using SlapNetwork.STUN.Test;
using UnityEngine;
using UnityStandIn;
using Object = UnityEngine.Object;

namespace Host
{
    public static class TestScenes
    {
        public const string P2PTester = "P2PTester";

        public static void Register()
        {
            Player.RegisterScene(P2PTester, () => BuildP2PTester());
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
            go.AddComponent<UnloadOnQuit>();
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

        // What the player does to a scene's objects when it quits: they are destroyed, so OnDestroy runs (the
        // P2P runner stops its peer there).
        class UnloadOnQuit : MonoBehaviour
        {
            void OnApplicationQuit()
            {
                Object.DestroyImmediate(gameObject);
            }
        }
    }
}
