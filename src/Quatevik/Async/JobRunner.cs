/*
 * Runs actions on the .NET thread pool, and wraps a function that returns a job so that the
 * function is called on a pool thread and its job's outcome reaches the returned job.
 */
using System;
using System.Threading;

namespace Quatevik.Async
{
    public static class JobRunner
    {  
        /// <summary>
        /// One cached delegate that casts the queued state object back to an Action and invokes it.
        /// </summary>
        private static WaitCallback JobCallback = new WaitCallback(RunJobFunc);
        
        private static void RunJobFunc(object job)
        {
            ((Action)job)();
        }
        
        public static void Run(Action job)
        {
            // Returns as soon as the action is queued; the action runs later on a pool thread.
            ThreadPool.QueueUserWorkItem(JobCallback, job);
        }
        
        public static Job RunJob(Func<Job> func)
        {
            // The returned job is still pending when RunJob returns. It settles with the outcome
            // of func's job, or is rejected if func itself throws.
            return new Job(
                (resolve, reject) => {
                    Run(()=> {
                        try {
                            func().Then(resolve, reject);
                        } catch (Exception e) {
                            reject(e);
                        }
                    });
                }
            );
        }
        
        public static Job<T> RunJob<T>(Func<Job<T>> func)
        {
            return new Job<T>(
                (resolve, reject) => {
                    Run(()=> {
                        try {
                            func().Then(resolve, reject);
                        } catch (Exception e) {
                            reject(e);
                        }
                    });
                }
            );
        }
    }
}
