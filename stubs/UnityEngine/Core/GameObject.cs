// Stand-in for UnityEngine.GameObject (Unity is not available here): components, activation, a name and tag,
// Find by name or path over the live scene objects.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityStandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool inert; // an asset (prefab) or a copy still being built: no messages, not found
        internal bool keep; // DontDestroyOnLoad
        internal string scene;
        Transform tr;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            objName = name;
            scene = Loop.CurrentScene;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            tr = rect ? new RectTransform() : new Transform();
            tr.gameObject = this;
            this.components.Add(tr);
            Loop.objects.Add(this);
            foreach (Type t in components)
            {
                if (t != typeof(Transform) && t != typeof(RectTransform))
                {
                    AddComponent(t);
                }
            }
        }

        internal GameObject(string name, bool rect, bool inert) : this(name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
        {
            this.inert = inert;
        }

        public Transform transform => tr;

        public GameObject gameObject => this;

        /// <summary>
        /// Accepts any string, whereas Unity rejects a tag that is not defined in the project's tag
        /// list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = tr; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelfFlag)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed object this silently returns, where Unity throws a
            // MissingReferenceException.
            if (value == activeSelfFlag || dead)
            {
                return;
            }
            activeSelfFlag = value;
            Loop.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                return tr as RectTransform ?? (tr = tr.ToRect());
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.type != null && GetComponent(req.type) == null)
                {
                    AddComponent(req.type);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            Serializer.ApplyDefaults(c);
            if (c is MonoBehaviour b)
            {
                Loop.Sync(b);
            }
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                Loop.behaviours.Add(b);
            }
        }

        internal void SetTransform(Transform t)
        {
            tr = t;
            components[0] = t;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        internal Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    results.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (includeInactive || activeInHierarchy)
            {
                T own = GetComponent<T>();
                if (own != null)
                {
                    return own;
                }
            }
            foreach (Transform child in tr.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            var list = new List<T>();
            var tree = new List<GameObject>();
            Loop.Collect(this, tree);
            foreach (GameObject g in tree)
            {
                if (g.activeInHierarchy)
                {
                    list.AddRange(g.GetComponents<T>());
                }
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = tr; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        public void SendMessage(string methodName)
        {
            bool received = false;
            foreach (Component c in components.ToArray())
            {
                MethodInfo m = c is MonoBehaviour ? Loop.FindMethod(c.GetType(), methodName) : null;
                if (m != null)
                {
                    received = true;
                    Loop.Call(c, m);
                }
            }
            if (!received)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public static GameObject Find(string name)
        {
            string[] path = name.Trim('/').Split('/');
            foreach (GameObject g in Loop.objects)
            {
                if (g.dead || g.inert || !g.activeInHierarchy || g.objName != path[path.Length - 1])
                {
                    continue;
                }
                Transform t = g.transform;
                int i = path.Length - 1;
                while (i > 0 && t.parent != null && t.parent.gameObject.objName == path[i - 1])
                {
                    t = t.parent;
                    i--;
                }
                if (i == 0 && (!name.StartsWith("/") || t.parent == null))
                {
                    return g;
                }
            }
            return null;
        }
    }
}
