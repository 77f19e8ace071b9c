// Part of the stand-in for the Unity player (Unity is not available here): the live objects, Unity's messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit) found by reflection and sent in
// Unity's order, and Destroy taking effect at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    internal static class Loop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> scriptables = new List<ScriptableObject>();
        static readonly List<Object> pending = new List<Object>();
        static readonly List<GameObject> deferred = new List<GameObject>();
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        static readonly string[] names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy", "OnApplicationQuit" };
        const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnDisable = 5, OnDestroy = 6, OnApplicationQuit = 7;
        static int deferDepth;
        static bool dirty;
        static string loadingScene;

        internal static string CurrentScene => loadingScene ?? SceneManager.active.sceneName;

        internal static MethodInfo FindMethod(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        static void Send(object target, int message)
        {
            Type t = target.GetType();
            if (!messages.TryGetValue(t, out MethodInfo[] found))
            {
                found = Array.ConvertAll(names, n => FindMethod(t, n));
                messages[t] = found;
            }
            if (found[message] != null)
            {
                Call(target, found[message]);
            }
        }

        internal static void Call(object target, MethodInfo m)
        {
            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && m.Name == "Start" && target is MonoBehaviour b)
                {
                    b.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        static bool Live(GameObject g) => !g.dead && !g.inert && g.activeInHierarchy;

        internal static void Sync(MonoBehaviour b)
        {
            if (b.dead || b.gameObject == null)
            {
                return;
            }
            bool live = Live(b.gameObject);
            if (live && !b.awoken)
            {
                if (deferDepth > 0)
                {
                    if (!deferred.Contains(b.gameObject))
                    {
                        deferred.Add(b.gameObject);
                    }
                    return;
                }
                b.awoken = true;
                Send(b, Awake);
                if (b.dead)
                {
                    return;
                }
                live = Live(b.gameObject);
            }
            bool want = live && b.enabledFlag;
            if (want != b.enabledState)
            {
                b.enabledState = want;
                Send(b, want ? OnEnable : OnDisable);
            }
            if (!live && b.coroutines.Count > 0)
            {
                b.StopAllCoroutines();
            }
        }

        internal static void Refresh(GameObject g)
        {
            foreach (Component c in g.components.ToArray())
            {
                if (c is MonoBehaviour b)
                {
                    Sync(b);
                }
            }
            foreach (Transform t in g.transform.children.ToArray())
            {
                Refresh(t.gameObject);
            }
        }

        internal static void Awaken(ScriptableObject so)
        {
            Send(so, Awake);
            Send(so, OnEnable);
        }

        internal static void Build(string scene, Action build)
        {
            string outer = loadingScene;
            loadingScene = scene;
            deferDepth++;
            try
            {
                build();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                deferDepth--;
                loadingScene = outer;
            }
            if (deferDepth == 0)
            {
                GameObject[] list = deferred.ToArray();
                deferred.Clear();
                foreach (GameObject g in list)
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        if (c is MonoBehaviour b)
                        {
                            Sync(b);
                        }
                    }
                }
            }
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.dead && b.enabledState && !b.started)
                {
                    b.started = true;
                    Send(b, Start);
                }
            }
        }

        internal static void RunUpdates(bool late)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.dead && b.enabledState && b.started)
                {
                    Send(b, late ? LateUpdate : Update);
                }
            }
        }

        internal static void SendQuit()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.dead && b.awoken)
                {
                    Send(b, OnApplicationQuit);
                }
            }
        }

        internal static void Destroy(Object o)
        {
            if (ReferenceEquals(o, null) || o.dead)
            {
                return;
            }
            if (!pending.Contains(o))
            {
                pending.Add(o);
            }
        }

        internal static void FlushDestroys()
        {
            while (pending.Count > 0)
            {
                Object o = pending[0];
                pending.RemoveAt(0);
                DestroyNow(o);
            }
            if (!dirty)
            {
                return;
            }
            dirty = false;
            behaviours.RemoveAll(b => b.dead);
            objects.RemoveAll(g => g.dead);
            scriptables.RemoveAll(s => s.dead);
        }

        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.dead)
            {
                return;
            }
            dirty = true;
            switch (o)
            {
                case GameObject g:
                    DestroyTree(g);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    if (c is MonoBehaviour b)
                    {
                        Disable(b);
                        Kill(b);
                    }
                    c.dead = true;
                    c.gameObject.components.Remove(c);
                    break;
                case ScriptableObject so:
                    Send(so, OnDisable);
                    Send(so, OnDestroy);
                    so.dead = true;
                    break;
                default:
                    o.dead = true;
                    break;
            }
        }

        static void Disable(MonoBehaviour b)
        {
            if (b.enabledState)
            {
                b.enabledState = false;
                Send(b, OnDisable);
            }
        }

        static void Kill(MonoBehaviour b)
        {
            if (b.awoken)
            {
                b.awoken = false;
                Send(b, OnDestroy);
            }
            b.StopAllCoroutines();
            Invoker.Cancel(b, null);
        }

        static void DestroyTree(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root, all);
            foreach (bool destroying in new[] { false, true })
            {
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        if (c is MonoBehaviour b && !b.dead)
                        {
                            if (destroying)
                            {
                                Kill(b);
                            }
                            else
                            {
                                Disable(b);
                            }
                        }
                    }
                }
            }
            root.transform.parentT?.children.Remove(root.transform);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components)
                {
                    c.dead = true;
                }
                g.dead = true;
            }
        }

        internal static void Collect(GameObject g, List<GameObject> all)
        {
            all.Add(g);
            foreach (Transform t in g.transform.children)
            {
                Collect(t.gameObject, all);
            }
        }

        internal static void DestroyRoots(Predicate<GameObject> match)
        {
            foreach (GameObject g in objects.ToArray())
            {
                if (!g.dead && !g.inert && g.transform.parent == null && match(g))
                {
                    DestroyTree(g);
                }
            }
            FlushDestroys();
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool first, bool everything = false)
        {
            var found = new List<Object>();
            foreach (GameObject g in objects)
            {
                if (g.dead || (!everything && (g.inert || (!includeInactive && !g.activeInHierarchy))))
                {
                    continue;
                }
                if (type.IsInstanceOfType(g))
                {
                    found.Add(g);
                }
                foreach (Component c in g.components)
                {
                    if (type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                    }
                }
                if (first && found.Count > 0)
                {
                    return found;
                }
            }
            found.AddRange(scriptables.FindAll(s => !s.dead && type.IsInstanceOfType(s)));
            return found;
        }

        internal static void Reset()
        {
            foreach (GameObject g in objects.ToArray())
            {
                if (!g.dead && g.transform.parent == null)
                {
                    DestroyTree(g);
                }
            }
            foreach (ScriptableObject so in scriptables)
            {
                so.dead = true;
            }
            objects.Clear();
            behaviours.Clear();
            scriptables.Clear();
            pending.Clear();
            deferred.Clear();
            deferDepth = 0;
            loadingScene = null;
        }
    }
}
