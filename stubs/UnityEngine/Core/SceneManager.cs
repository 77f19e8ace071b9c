// Stand-in for UnityEngine.SceneManagement (Unity is not available here): a scene is a builder that the host
// registers (UnityStandIn.Player.RegisterScene); loading runs it, a single-mode load first destroys every root object
// that is not DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    /// <summary>
    /// This stub offers only None, and UnloadSceneAsync ignores its options argument; Unity's
    /// UnloadSceneOptions also has UnloadAllEmbeddedSceneObjects.
    /// </summary>
    public enum UnloadSceneOptions
    {
        None
    }

    public struct Scene
    {
        internal string sceneName;
        internal int index;

        public int buildIndex => index;
    }

    public static class SceneManager
    {
        internal static readonly List<KeyValuePair<string, Action>> scenes = new List<KeyValuePair<string, Action>>();
        internal static Scene active = new Scene { sceneName = "", index = -1 };

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= scenes.Count)
            {
                Debug.LogError("Cannot load scene: Invalid scene name (empty string) and invalid build index " + sceneBuildIndex);
                return;
            }
            LoadScene(scenes[sceneBuildIndex].Key);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            int index = IndexOf(sceneName);
            if (index < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\nTo add a scene to the build settings use the menu File->Build Settings...");
                return null;
            }
            string name = scenes[index].Key;
            return new AsyncOperation(() =>
            {
                if (mode == LoadSceneMode.Single)
                {
                    Loop.DestroyRoots(g => !g.keep);
                    active = new Scene { sceneName = name, index = index };
                }
                Loop.Build(name, scenes[index].Value);
            });
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName, UnloadSceneOptions options)
        {
            int index = IndexOf(sceneName);
            if (index < 0)
            {
                throw new ArgumentException("Scene to unload is invalid");
            }
            string name = scenes[index].Key;
            return new AsyncOperation(() => Loop.DestroyRoots(g => g.scene == name && !g.keep));
        }

        static int IndexOf(string sceneName)
        {
            int exact = scenes.FindIndex(s => s.Key == sceneName);
            if (exact >= 0 || string.IsNullOrEmpty(sceneName))
            {
                return exact;
            }
            // A path names the scene by its last part, whose case does not matter.
            string last = sceneName.Substring(sceneName.LastIndexOf('/') + 1);
            return scenes.FindIndex(s => string.Equals(s.Key.Substring(s.Key.LastIndexOf('/') + 1), last, StringComparison.OrdinalIgnoreCase));
        }
    }
}
