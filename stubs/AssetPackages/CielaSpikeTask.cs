// Stand-in for Thread Ninja's CielaSpike.Task (the asset package is not available here), as src/CielaSpike uses it: a
// coroutine that starts on a background thread, moves to the main thread at `yield return Ninja.JumpToUnity` and back
// at `yield return Ninja.JumpBack`. Main-thread steps and their yields go through the ordinary coroutine runner.
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace CielaSpike
{
    public class Task : IEnumerator
    {
        // Ninja's markers are declared in the game's assembly, which this one cannot reference.
        private static object jumpToUnity;
        private static object jumpBack;

        private readonly IEnumerator routine;
        private bool inBackground = true;
        private bool done;
        private System.Threading.Tasks.Task backgroundRun;
        private object current;

        public Task(IEnumerator routine)
        {
            this.routine = routine;
            if (jumpToUnity == null)
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type ninja = a.GetType("CielaSpike.Ninja");
                    if (ninja != null)
                    {
                        jumpBack = ninja.GetField("JumpBack").GetValue(null);
                        jumpToUnity = ninja.GetField("JumpToUnity").GetValue(null);
                        break;
                    }
                }
            }
        }

        public object Current => current;

        public bool MoveNext()
        {
            current = null;
            while (!done)
            {
                if (inBackground)
                {
                    if (backgroundRun == null)
                    {
                        backgroundRun = System.Threading.Tasks.Task.Run(RunInBackground);
                    }
                    if (!backgroundRun.IsCompleted)
                    {
                        return true;
                    }
                    Exception error = backgroundRun.Exception?.InnerException;
                    backgroundRun = null;
                    inBackground = false;
                    if (error != null)
                    {
                        done = true;
                        ExceptionDispatchInfo.Capture(error).Throw();
                    }
                    continue;
                }
                if (!routine.MoveNext())
                {
                    done = true;
                }
                else if (routine.Current == jumpBack)
                {
                    inBackground = true;
                }
                else if (routine.Current != jumpToUnity)
                {
                    current = routine.Current;
                    return true;
                }
            }
            return false;
        }

        // Steps the routine until it asks for the main thread or ends; other yields on this thread are passed over.
        private void RunInBackground()
        {
            while (routine.MoveNext())
            {
                if (routine.Current == jumpToUnity)
                {
                    return;
                }
            }
            done = true;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }
    }
}
