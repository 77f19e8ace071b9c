// Stand-in for UnityEngine.Object (Unity is not available here): names, ids, Unity's "destroyed object == null",
// Destroy at the end of the frame, Instantiate as a deep copy, FindObjectOfType(s) over the live objects.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityStandIn;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;

        internal bool dead;
        internal string objName = "";
        int id;

        public string name
        {
            get => this is Component c && c.gameObject is GameObject g ? g.objName : objName;
            set
            {
                if (this is Component c && c.gameObject is GameObject g)
                {
                    g.objName = value;
                }
                else
                {
                    objName = value;
                }
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            if (id == 0)
            {
                id = Interlocked.Decrement(ref lastId);
            }
            return id;
        }

        public override int GetHashCode() => GetInstanceID();

        public override bool Equals(object other) => other is Object o ? this == o : other == null && dead;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.dead;

        public static void Destroy(Object obj) => Loop.Destroy(obj);

        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, while Unity refuses to
        /// destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Loop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null)
            {
                return;
            }
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.keep = true;
        }

        public static Object Instantiate(Object original) => Copier.Instantiate(original, null, false, null, default);

        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => Copier.Instantiate(original, parent, instantiateInWorldSpace, null, default);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Copier.Instantiate(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            List<Object> found = Loop.FindAll(typeof(T), includeInactive, true);
            return found.Count > 0 ? (T)found[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Loop.FindAll(typeof(T), false, false).ConvertAll(o => (T)o).ToArray();

        public static Object[] FindObjectsOfType(Type type) => Loop.FindAll(type, false, false).ToArray();
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1
    }
}
