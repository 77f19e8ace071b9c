// The host-facing side of the stand-in for the Unity player (Unity is not available here): the frame loop, the
// [RuntimeInitializeOnLoadMethod] calls, the persistent data folder, and the registries behind Resources and
// SceneManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class Player
    {
        static readonly List<MethodInfo> initializers = new List<MethodInfo>();
        static string persistentDataPath;
        static bool inFrame;
        static bool quitPending;
        static double fixedTime;

        public static bool QuitRequested { get; private set; }

        // Set by the host's start setting: this process plays the editor's copy of a two-copy test scene.
        public static bool IsEditor { get; set; }

        // Set by the host or a test; otherwise $GAME_DATA_DIR, otherwise ./PersistentData.
        public static string PersistentDataPath
        {
            get
            {
                if (!string.IsNullOrEmpty(persistentDataPath))
                {
                    return persistentDataPath;
                }
                string env = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                return string.IsNullOrEmpty(env) ? Path.Combine(Environment.CurrentDirectory, "PersistentData") : env;
            }
            set => persistentDataPath = value;
        }

        // Every [RuntimeInitializeOnLoadMethod] in src uses Unity's default load type, AfterSceneLoad: the methods run at
        // the start of the next Frame(), after a scene load pending for that frame and before any Start.
        public static void RunInitializeOnLoadMethods(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = Array.FindAll(e.Types, t => t != null);
            }
            foreach (Type t in types)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                    {
                        initializers.Add(m);
                    }
                }
            }
        }

        // One frame in Unity's order: operations due (scene loads, resource loads), AfterSceneLoad methods still queued,
        // Start, the fixed step (2D triggers), Update, Invoke timers, coroutines, animators, LateUpdate, destroys, the
        // layout of the UI before drawing, WaitForEndOfFrame, destroys again; then Time advances by 1/60 s (scaled by
        // timeScale).
        public static void Frame()
        {
            inFrame = true;
            try
            {
                Time.BeginFrame();
                AsyncOperation.Tick();
                MethodInfo[] init = initializers.ToArray();
                initializers.Clear();
                foreach (MethodInfo m in init)
                {
                    Loop.Call(null, m);
                }
                Loop.RunStarts();
                for (fixedTime += Time.deltaTime; fixedTime + Time.Epsilon >= Time.Step; fixedTime -= Time.Step)
                {
                    Physics2DStep.Simulate();
                }
                Loop.RunUpdates(false);
                Invoker.Tick();
                Coroutines.Tick();
                Animator.Step();
                Loop.RunUpdates(true);
                Loop.FlushDestroys();
                UnityEngine.UI.LayoutGroup.RebuildChanged();
                Coroutines.EndOfFrame();
                Loop.FlushDestroys();
                if (quitPending)
                {
                    quitPending = false;
                    Loop.SendQuit();
                }
                Time.EndFrame();
            }
            finally
            {
                inFrame = false;
            }
        }

        internal static void RequestQuit()
        {
            if (QuitRequested)
            {
                return;
            }
            QuitRequested = true;
            if (inFrame)
            {
                quitPending = true;
            }
            else
            {
                Loop.SendQuit();
            }
        }

        // A GameObject (or a component's GameObject) registered here becomes an asset, like a prefab: it leaves its
        // parent and the scene, gets no messages and is not found by Find calls. Build it under an inactive parent so
        // that its Awake does not run.
        public static void RegisterResource(string path, Object asset)
        {
            GameObject go = asset as GameObject ?? (asset as Component)?.gameObject;
            if (go != null)
            {
                Transform t = go.transform;
                t.parentT?.children.Remove(t);
                t.parentT = null;
                var tree = new List<GameObject>();
                Loop.Collect(go, tree);
                tree.ForEach(g => g.inert = true);
                Loop.Refresh(go);
            }
            string key = Resources.Key(path);
            if (!Resources.registry.TryGetValue(key, out List<Object> assets))
            {
                Resources.registry[key] = assets = new List<Object>();
            }
            assets.Add(go != null ? go : asset);
        }

        // Scenes get build indices in the order they are registered.
        public static void RegisterScene(string name, Action build)
        {
            SceneManager.scenes.Add(new KeyValuePair<string, Action>(name, build));
        }

        public static void Reset()
        {
            Loop.Reset();
            Coroutines.Reset();
            Invoker.Reset();
            AsyncOperation.Reset();
            Resources.registry.Clear();
            SceneManager.scenes.Clear();
            SceneManager.active = new Scene { sceneName = "", index = -1 };
            Time.Reset();
            initializers.Clear();
            QuitRequested = false;
            quitPending = false;
            fixedTime = 0;
        }
    }
}
