// Stand-in for UnityEngine's coroutines, yield instructions, AsyncOperation and Invoke timers (Unity is not available
// here): a scheduler in the frame loop that resumes each coroutine on what it yielded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityStandIn;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Coroutines.Wait wait;
        internal int frame;
        internal double until;
        internal AsyncOperation operation;
        internal List<Coroutine> waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            this.owner = owner;
            this.root = root;
            stack.Push(root);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Unity's own forms of these two are enumerators too: a coroutine runs them as nested routines, checked each frame.
    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        readonly float seconds;
        double until = -1;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext()
        {
            if (until < 0)
            {
                until = Time.unscaledNow + seconds;
            }
            if (Time.unscaledNow + Time.Epsilon >= until)
            {
                until = -1;
                return false;
            }
            return true;
        }

        void IEnumerator.Reset() => until = -1;
    }

    public sealed class WaitUntil : IEnumerator
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext() => !predicate();

        void IEnumerator.Reset()
        {
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        static readonly List<AsyncOperation> queued = new List<AsyncOperation>();
        readonly Action work;
        readonly int readyFrame;
        bool done;
        Action<AsyncOperation> handlers;

        // Queued operations complete (running work first) at the start of the next frame; others when Complete is called.
        internal AsyncOperation(Action work, bool queue = true)
        {
            this.work = work;
            readyFrame = Time.frameCount + 1;
            if (queue)
            {
                queued.Add(this);
            }
        }

        public bool isDone => done;

        /// <summary>
        /// Progress jumps from 0 straight to 1 here, or holds at 0.9 while activation is held back,
        /// whereas Unity's rises as the load advances.
        /// </summary>
        public float progress => done ? 1f : allowSceneActivation ? 0f : 0.9f;

        // A scene load whose activation is held back waits (at progress 0.9) until this is set again.
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (done)
                {
                    value(this);
                }
                else
                {
                    handlers += value;
                }
            }
            remove => handlers -= value;
        }

        internal virtual void Run() => work?.Invoke();

        internal void Complete()
        {
            if (done)
            {
                return;
            }
            queued.Remove(this);
            try
            {
                Run();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            done = true;
            try
            {
                handlers?.Invoke(this);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static void Tick()
        {
            foreach (AsyncOperation op in queued.ToArray())
            {
                if (op.readyFrame <= Time.frameCount && op.allowSceneActivation)
                {
                    op.Complete();
                }
            }
        }

        internal static void Reset() => queued.Clear();
    }

    public class ResourceRequest : AsyncOperation
    {
        readonly Func<Object> load;
        Object loaded;

        internal ResourceRequest(Func<Object> load) : base(null)
        {
            this.load = load;
        }

        internal override void Run() => loaded = load();

        // As in Unity, reading the asset before the load is done finishes it at once.
        public Object asset
        {
            get
            {
                Complete();
                return loaded;
            }
        }
    }
}

namespace UnityStandIn
{
    internal static class Coroutines
    {
        internal enum Wait
        {
            None,
            NextFrame,
            Seconds,
            EndOfFrame,
            Operation,
            Routine
        }

        static readonly List<Coroutine> running = new List<Coroutine>();
        static List<Coroutine> endOfFrame = new List<Coroutine>();

        internal static void Start(Coroutine c)
        {
            running.Add(c);
            Step(c);
        }

        internal static void Stop(Coroutine c)
        {
            c.done = true;
            c.owner.coroutines.Remove(c);
        }

        static void Step(Coroutine c)
        {
            c.wait = Wait.None;
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.done)
                {
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        Finish(c);
                        return;
                    }
                    continue;
                }
                c.frame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.done)
                        {
                            continue;
                        }
                        (other.waiters ?? (other.waiters = new List<Coroutine>())).Add(c);
                        c.wait = Wait.Routine;
                        return;
                    case WaitForSeconds w:
                        c.wait = Wait.Seconds;
                        c.until = Time.now + w.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c.wait = Wait.EndOfFrame;
                        endOfFrame.Add(c);
                        return;
                    case AsyncOperation op:
                        c.wait = Wait.Operation;
                        c.operation = op;
                        return;
                    default:
                        c.wait = Wait.NextFrame;
                        return;
                }
            }
        }

        static void Finish(Coroutine c)
        {
            Stop(c);
            if (c.waiters != null)
            {
                foreach (Coroutine w in c.waiters)
                {
                    if (!w.done && w.wait == Wait.Routine)
                    {
                        Step(w);
                    }
                }
            }
        }

        internal static void Tick()
        {
            running.RemoveAll(c => c.done);
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done || Time.frameCount <= c.frame)
                {
                    continue;
                }
                if (c.wait == Wait.NextFrame
                    || (c.wait == Wait.Seconds && Time.now + Time.Epsilon >= c.until)
                    || (c.wait == Wait.Operation && c.operation.isDone))
                {
                    Step(c);
                }
            }
        }

        internal static void EndOfFrame()
        {
            List<Coroutine> list = endOfFrame;
            endOfFrame = new List<Coroutine>();
            foreach (Coroutine c in list)
            {
                if (!c.done && c.wait == Wait.EndOfFrame)
                {
                    Step(c);
                }
            }
        }

        internal static void Reset()
        {
            running.Clear();
            endOfFrame.Clear();
        }
    }

    internal static class Invoker
    {
        sealed class Call
        {
            internal MonoBehaviour owner;
            internal string name;
            internal double due;
            internal int frame;
        }

        static readonly List<Call> calls = new List<Call>();

        internal static void Add(MonoBehaviour owner, string name, float delay)
            => calls.Add(new Call { owner = owner, name = name, due = Time.now + delay, frame = Time.frameCount });

        internal static void Cancel(MonoBehaviour owner, string name) => calls.RemoveAll(c => c.owner == (object)owner && (name == null || c.name == name));

        internal static void Tick()
        {
            foreach (Call c in calls.ToArray())
            {
                if (Time.frameCount <= c.frame || Time.now + Time.Epsilon < c.due || !calls.Remove(c) || c.owner.dead)
                {
                    continue;
                }
                MethodInfo m = Loop.FindMethod(c.owner.GetType(), c.name);
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + c.owner.GetType().Name + "." + c.name + " couldn't be called.");
                }
                else
                {
                    Loop.Call(c.owner, m);
                }
            }
        }

        internal static void Reset() => calls.Clear();
    }
}
