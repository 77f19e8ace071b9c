// Stand-in for UnityEngine's Component, Behaviour, MonoBehaviour and ScriptableObject (Unity is not available here):
// component lookups through the owning GameObject, enabled flags with OnEnable/OnDisable, coroutines and Invoke by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityStandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (value == enabledFlag)
                {
                    return;
                }
                enabledFlag = value;
                if (this is MonoBehaviour b)
                {
                    Loop.Sync(b);
                }
            }
        }

        public bool isActiveAndEnabled => enabledFlag && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool enabledState;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (dead || gameObject == null || !gameObject.activeInHierarchy || gameObject.inert)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            Coroutines.Start(c);
            return c;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Loop.FindMethod(GetType(), methodName);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this)
            {
                Coroutines.Stop(routine);
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.root == routine)
                {
                    Coroutines.Stop(c);
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                Coroutines.Stop(c);
            }
        }

        public void Invoke(string methodName, float time) => Invoker.Add(this, methodName, time);

        public void CancelInvoke(string methodName) => Invoker.Cancel(this, methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Serializer.ApplyDefaults(so);
            Loop.scriptables.Add(so);
            Loop.Awaken(so);
            return so;
        }
    }
}
