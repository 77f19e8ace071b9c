/*
 * A singleton MonoBehaviour that moves network work onto Unity's main thread. Any thread can queue
 * actions with RunOnUnity, and each Update swaps the queue out, runs the actions, then ticks the
 * registered listeners. The Job helpers wrap values, functions, waits and coroutines so their Jobs
 * settle on the main thread. Coroutines run inside Guard, so an exception rejects their Job. Exit
 * listeners run when the application quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quatevik.Async;
using UnityEngine;

namespace SlapNetwork.Impl
{
    /// <summary>
    /// Runs network work on the main thread: work queued from any thread runs in the next Update,
    /// registered listeners are updated each frame, and waits and coroutines finish as Jobs.
    /// </summary>
    public class SlapNetMessagePump : MonoBehaviour
    {
        public interface IUpdateListener
        {
            /// <summary>
            /// Returning false removes the listener.
            /// </summary>
            bool Update(float dt);
        }

        static SlapNetMessagePump instance;
        static readonly object queueLock = new object();
        /// <summary>
        /// Static and shared across threads under queueLock; running is only touched inside Update.
        /// </summary>
        static List<Action> queued = new List<Action>();
        List<Action> running = new List<Action>();
        List<IUpdateListener> listeners = new List<IUpdateListener>();
        List<Action> exitListeners = new List<Action>();

        /// <summary>
        /// The first access creates the GameObject, so it must happen on the main thread.
        /// </summary>
        public static SlapNetMessagePump Instance
        {
            get
            {
                // Unity's overloaded equality also treats a destroyed component as null, so a new
                // pump is created in that case.
                if (instance == null)
                {
                    var go = new GameObject("SlapNetMessagePump");
                    instance = go.AddComponent<SlapNetMessagePump>();
                    DontDestroyOnLoad(go);
                }
                return instance;
            }
        }

        public static bool EnsureInstance()
        {
            // Queued actions only run once an instance exists, and RunOnUnity never creates one,
            // so this has to be called on the main thread before relying on the queue.
            return Instance != null;
        }

        public static void RunOnUnity(Action func)
        {
            lock (queueLock)
            {
                queued.Add(func);
            }
        }

        public static Job<T> PushToUnity<T>(T value)
        {
            var tag = new JobTag<T>();
            // Resolves in the next Update on the main thread, not at once.
            RunOnUnity(() => tag.Resolve(value));
            return tag.Job;
        }

        public static Job<T> PushToUnity<T, U>(U arg, Func<U, T> job)
        {
            var tag = new JobTag<T>();
            RunOnUnity(() =>
            {
                T result;
                try
                {
                    result = job(arg);
                }
                catch (Exception e)
                {
                    tag.Reject(e);
                    return;
                }
                // Resolve sits outside the try, so an exception thrown by a continuation is logged
                // by Update instead of turning into a rejection.
                tag.Resolve(result);
            });
            return tag.Job;
        }

        public static Job<T> FailOnUnity<T>(Exception err)
        {
            var tag = new JobTag<T>();
            RunOnUnity(() => tag.Reject(err));
            return tag.Job;
        }

        public static Job Wait(float seconds)
        {
            // WaitForSecondsRealtime ignores Time.timeScale.
            return RunCoroutineJob(() => WaitRoutine(seconds));
        }

        public static Job<T> Wait<T>(float seconds, T value)
        {
            return Wait(seconds).Then(() => value);
        }

        public static Job RunCoroutineJob(Func<IEnumerator> routine)
        {
            var tag = new JobTag();
            Start(routine, tag.Resolve, tag.Reject);
            return tag.Job;
        }

        /// <summary>
        /// The routine settles the tag itself; an exception it throws rejects it.
        /// </summary>
        public static Job<T> RunCoroutineJob<T>(Func<JobTag<T>, IEnumerator> routine)
        {
            var tag = new JobTag<T>();
            // With no done callback, a routine that ends without settling its tag leaves the Job
            // pending forever.
            Start(() => routine(tag), null, tag.Reject);
            return tag.Job;
        }

        public void RegisterExitListener(Action listener)
        {
            lock (exitListeners)
            {
                exitListeners.Add(listener);
            }
        }

        public void RegisterListener(IUpdateListener listener)
        {
            lock (listeners)
            {
                listeners.Add(listener);
            }
        }

        public Job<T> PushToUnityThread<T>(T value)
        {
            return PushToUnity(value);
        }

        public Job<T> RunCoroutine<T>(Func<IEnumerator> routine, T result)
        {
            return RunCoroutineJob(routine).Then(() => result);
        }

        public Job<T> WaitForTime<T>(float seconds, T value)
        {
            return Wait(seconds, value);
        }

        public Job WaitUntil(Func<bool> predicate)
        {
            return RunCoroutineJob(() => WaitUntilRoutine(predicate));
        }

        static IEnumerator WaitRoutine(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
        }

        static IEnumerator WaitUntilRoutine(Func<bool> predicate)
        {
            yield return new WaitUntil(predicate);
        }

        /// <summary>
        /// Starts the routine on the main thread, in the next Update.
        /// </summary>
        static void Start(Func<IEnumerator> routine, Action done, Action<Exception> fail)
        {
            // The routine factory itself is also invoked on the main thread, during that Update.
            RunOnUnity(() => Instance.StartCoroutine(Guard(routine(), done, fail)));
        }

        static IEnumerator Guard(IEnumerator routine, Action done, Action<Exception> fail)
        {
            while (true)
            {
                object current;
                try
                {
                    // Each step is taken inside the try and yielded outside it, because C# does
                    // not allow yield return inside a try block that has a catch.
                    if (!routine.MoveNext())
                    {
                        break;
                    }
                    current = routine.Current;
                }
                catch (Exception e)
                {
                    fail(e);
                    yield break;
                }
                yield return current;
            }
            // Runs only after a normal end, so done and fail are never both called.
            done?.Invoke();
        }

        void Update()
        {
            lock (queueLock)
            {
                // Swapping lists means actions queued while these run, including by these actions,
                // wait until the next frame instead of changing the list being iterated.
                var swap = running;
                running = queued;
                queued = swap;
            }
            foreach (var action in running)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // One failing action is logged and does not stop the rest.
                    Debug.LogException(e);
                }
            }
            running.Clear();

            lock (listeners)
            {
                // Walks backwards for RemoveAt; a listener that throws keeps keep = true and is
                // called again next frame.
                for (int i = listeners.Count - 1; i >= 0; i--)
                {
                    bool keep = true;
                    try
                    {
                        keep = listeners[i].Update(Time.deltaTime);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                    if (!keep)
                    {
                        listeners.RemoveAt(i);
                    }
                }
            }
        }

        void OnApplicationQuit()
        {
            lock (exitListeners)
            {
                foreach (var listener in exitListeners)
                {
                    listener();
                }
            }
        }
    }
}
