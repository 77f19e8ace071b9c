// Part of the stand-in for the Unity player (Unity is not available here): what Unity's serializer does for the game's
// objects: defaults for serialized fields of added components and created ScriptableObjects, and Instantiate's deep copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    internal static class Serializer
    {
        const int MaxDepth = 10;
        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, FieldInfo[]> copied = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> core = new HashSet<Type>
        {
            typeof(object), typeof(ValueType), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
            typeof(ScriptableObject), typeof(GameObject), typeof(Transform), typeof(RectTransform)
        };

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsFramework(Type t) => t.Assembly == typeof(object).Assembly || t.Assembly.GetName().Name.StartsWith("System");

        static bool Marked(Type t) => t.IsDefined(typeof(SerializableAttribute), false) && !IsFramework(t) && !typeof(Delegate).IsAssignableFrom(t);

        static bool HasDefaultConstructor(Type t)
            => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;

        static bool CanSerialize(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray || IsList(t))
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                return (!t.IsArray || t.GetArrayRank() == 1) && !e.IsArray && !IsList(e) && CanSerialize(e);
            }
            return (t.IsValueType && t.Assembly == engine) || (!t.IsAbstract && !t.IsInterface && Marked(t));
        }

        // Unity's serialized fields; with copy, also every field the engine stand-ins declare (they stand for native state).
        static FieldInfo[] Fields(Type type, bool copy)
        {
            Dictionary<Type, FieldInfo[]> cache = copy ? copied : serialized;
            lock (cache)
            {
                if (cache.TryGetValue(type, out FieldInfo[] found))
                {
                    return found;
                }
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && !core.Contains(t); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false))
                        {
                            continue;
                        }
                        // A field of interface or abstract class type is never listed here,
                        // because CanSerialize rejects it; Unity serializes such a field when it
                        // carries SerializeReference.
                        if ((copy && t.Assembly == engine)
                            || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && CanSerialize(f.FieldType)))
                        {
                            list.Add(f);
                        }
                    }
                }
                return cache[type] = list.ToArray();
            }
        }

        internal static object Create(Type t)
        {
            return t.IsValueType || HasDefaultConstructor(t) ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
        }

        internal static void ApplyDefaults(object target) => Fill(target, 0);

        static void Fill(object target, int depth)
        {
            foreach (FieldInfo f in Fields(target.GetType(), false))
            {
                object v = f.GetValue(target);
                object d = Default(v, f.FieldType, depth);
                if (!ReferenceEquals(d, v))
                {
                    f.SetValue(target, d);
                }
            }
        }

        static object Default(object v, Type t, int depth)
        {
            if (t == typeof(string))
            {
                return v ?? "";
            }
            if (t.IsValueType || typeof(Object).IsAssignableFrom(t))
            {
                return v;
            }
            if (t.IsArray || IsList(t))
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var list = (IList)(v ?? (t.IsArray ? Array.CreateInstance(e, 0) : Activator.CreateInstance(t)));
                for (int i = 0; i < list.Count; i++)
                {
                    object item = list[i];
                    object d = Default(item, e, depth + 1);
                    if (!ReferenceEquals(d, item))
                    {
                        list[i] = d;
                    }
                }
                return list;
            }
            if (depth >= MaxDepth)
            {
                return v;
            }
            v = v ?? Create(t);
            Fill(v, depth + 1);
            return v;
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType(), true))
            {
                f.SetValue(to, CopyValue(f.GetValue(from), 0, map));
            }
        }

        static object CopyValue(object v, int depth, Dictionary<Object, Object> map)
        {
            if (v == null || v is string)
            {
                return v;
            }
            if (v is Object o)
            {
                return map.TryGetValue(o, out Object copy) ? copy : o;
            }
            if (v is Delegate del)
            {
                // Listeners on objects inside the copy move to their copies, as Unity's persistent listeners do.
                Delegate result = null;
                foreach (Delegate d in del.GetInvocationList())
                {
                    result = Delegate.Combine(result, d.Target is Object target && map.TryGetValue(target, out Object moved)
                        ? Delegate.CreateDelegate(d.GetType(), moved, d.Method)
                        : d);
                }
                return result;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || (t.IsValueType && t.Assembly == engine))
            {
                return v;
            }
            if (depth >= MaxDepth)
            {
                return t.IsValueType ? v : null;
            }
            if (v is Array a)
            {
                if (a.Rank != 1)
                {
                    return a.Clone();
                }
                Array r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    r.SetValue(CopyValue(a.GetValue(i), depth + 1, map), i);
                }
                return r;
            }
            if (IsList(t))
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v)
                {
                    r.Add(CopyValue(item, depth + 1, map));
                }
                return r;
            }
            if (!Marked(t) && !(t.Assembly == engine && HasDefaultConstructor(t)))
            {
                return v;
            }
            object c = Create(t);
            foreach (FieldInfo f in Fields(t, true))
            {
                f.SetValue(c, CopyValue(f.GetValue(v), depth + 1, map));
            }
            return c;
        }
    }

    internal static class Copier
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion rotation)
        {
            if (ReferenceEquals(original, null) || original.dead)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var map = new Dictionary<Object, Object>();
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var plain = (Object)Serializer.Create(original.GetType());
                map[original] = plain;
                Serializer.CopyFields(original, plain, map);
                plain.objName = original.objName + "(Clone)";
                if (plain is ScriptableObject so)
                {
                    Loop.scriptables.Add(so);
                    Loop.Awaken(so);
                }
                return plain;
            }
            var copies = new List<GameObject>();
            GameObject root = CopyTree(go, map, copies);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component c && !(c is Transform))
                {
                    Serializer.CopyFields(c, pair.Value, map);
                }
            }
            root.objName += "(Clone)";
            Transform rt = root.transform, ot = go.transform;
            rt.SetParent(parent, false);
            if (position.HasValue)
            {
                rt.position = position.Value;
                rt.rotation = rotation;
            }
            else if (parent == null || worldStays)
            {
                rt.position = ot.position;
                rt.rotation = ot.rotation;
            }
            foreach (GameObject g in copies)
            {
                g.inert = false;
            }
            Loop.Refresh(root);
            return map[original];
        }

        static GameObject CopyTree(GameObject o, Dictionary<Object, Object> map, List<GameObject> copies)
        {
            Transform ot = o.transform;
            var c = new GameObject(o.objName, ot is RectTransform, true) { tag = o.tag, hideFlags = o.hideFlags };
            c.activeSelfFlag = o.activeSelfFlag;
            copies.Add(c);
            Transform ct = c.transform;
            map[o] = c;
            map[ot] = ct;
            ct.lp = ot.lp;
            ct.lr = ot.lr;
            ct.ls = ot.ls;
            if (ot is RectTransform orect)
            {
                var crect = (RectTransform)ct;
                crect.anchorMinV = orect.anchorMinV;
                crect.anchorMaxV = orect.anchorMaxV;
                crect.pivotV = orect.pivotV;
                crect.sizeDeltaV = orect.sizeDeltaV;
            }
            foreach (Component oc in o.components)
            {
                if (oc is Transform)
                {
                    continue;
                }
                var cc = (Component)Activator.CreateInstance(oc.GetType(), true);
                c.Attach(cc);
                if (oc is Behaviour ob)
                {
                    ((Behaviour)cc).enabledFlag = ob.enabledFlag;
                }
                map[oc] = cc;
            }
            foreach (Transform child in ot.children)
            {
                Transform cc = CopyTree(child.gameObject, map, copies).transform;
                cc.parentT = ct;
                ct.children.Add(cc);
            }
            return c;
        }
    }
}
