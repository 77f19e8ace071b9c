/*
 * Implements a promise-like job that ends up holding either a value of type T or an exception, and
 * runs callbacks once it has settled. Each job hands its work to a state object. The state starts
 * as PendingState and is swapped exactly once, to ResolvedState or RejectedState; later settle
 * calls are ignored. A pending state queues callbacks and runs them when it settles, while a
 * settled state runs new callbacks at once on the caller's thread. Then and Catch each build a new
 * job whose constructor subscribes to this one through Done, so a chain of jobs forms with each
 * job passing its outcome to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Quatevik.Async
{
    public class Job<T>: IResponder<T>
    {
        
        // INITIALIZATION
        
        /** start with pending state */
        private Job()
        {
            // The state gets a back-reference to this job so that it can replace itself in the
            // state field when the job settles.
            state = new PendingState(this);
        }
        
        /// <summary>
        /// Builds a job that has already settled, so Resolved and Rejected never create a pending
        /// state or a handler list.
        /// </summary>
        private Job(IState state)
        {
            this.state = state;
        }
        
        /// <summary>
        /// Runs fn synchronously inside the constructor and gives it two callbacks that settle this
        /// job; fn may call them at once or later, from another thread.
        /// </summary>
        public Job(Action<Action<T>, Action<Exception>> fn):this()
        {
            try
            {
                fn(
                    value => { state.Resolve(value); },
                    error => { state.Reject(error); }
                );
            }
            catch (Exception e)
            {
                // An exception from fn rejects the job unless fn has already resolved it; for
                // example, fn calling resolve(5) and then throwing leaves the job resolved with 5,
                // because a settled state ignores Reject.
                state.Reject(e);
            }
        }
        
        /// <summary>
        /// Works like the callback constructor, but fn receives this job as an IResponder, whose
        /// explicit Resolve and Reject pass straight to the state.
        /// </summary>
        public Job(Action<IResponder<T>> fn):this()
        {
            try
            {
                fn(this);
            }
            catch (Exception e)
            {
                state.Reject(e);
            }
        }
        
        /// <summary>
        /// Works like the callback constructor, except that ctx is passed through to fn as its
        /// third argument.
        /// </summary>
        public static Job<T> New<Context>(Action<Action<T>, Action<Exception>, Context> fn, Context ctx)
        {
            var job = new Job<T>();
            try
            {
                fn(
                    value => { job.state.Resolve(value); },
                    error => { job.state.Reject(error); },
                    ctx
                );
            }
            catch (Exception e)
            {
                job.state.Reject(e);
            }
            return job;
        }
        
        /// <summary>
        /// Works like the IResponder constructor, with ctx passed through to fn.
        /// </summary>
        public static Job<T> New<Context>(Action<IResponder<T>, Context> fn, Context ctx)
        {
            var job = new Job<T>();
            try
            {
                fn(job, ctx);
            }
            catch (Exception e)
            {
                job.state.Reject(e);
            }
            return job;
        }
        
        /// <summary>
        /// The returned job is settled from the start, so any handler attached later runs
        /// immediately.
        /// </summary>
        public static Job<T> Resolved(T value)
        {
            return new Job<T>(new ResolvedState(value));
        }
        
        public static Job<T> Rejected(Exception error)
        {
            return new Job<T>(new RejectedState(error));
        }
        
        // PIPING
        
        /*
         * Then
         */
        
        public Job Then(Action<T> resolve)
        {
            // The returned job resolves with no value once resolve has run on this job's value; a
            // rejection of this job passes straight to the returned job.
            return new Job(
                (res, rej) => {
                    // If resolve throws, the state catches the exception and passes it to rej, so
                    // the returned job is rejected with it.
                    Done(value => {
                        resolve(value);
                        res();
                    }, rej);
                }
            );
        }
        
        public Job Then(Func<T, Job> resolve)
        {
            return new Job(
                (res, rej) => {
                    Done(value => {
                        // The returned job settles only when the job returned by resolve settles,
                        // and takes that job's outcome.
                        resolve(value).Done(res, rej);
                    }, rej);
                }
            );
        }
        
        public Job<U> Then<U>(Func<T, Job<U>> resolve)
        {
            return new Job<U>(
                (res, rej) => {
                    Done(value => {
                        resolve(value).Done(res, rej);
                    }, rej);
                }
            );
        }
        
        public Job<U> Then<U>(Func<T, U> resolve)
        {
            return new Job<U>(
                (res, rej) => {
                    Done(value => {
                        // The return value of resolve becomes the value of the returned Job<U>; if
                        // resolve throws, the state passes the exception to rej.
                        res(resolve(value));
                    }, rej);
                }
            );
        }
        
        /*
         * Then + Catch
         * 
         * could be equivalent usings of Then and Error
         * to avoid callback calls chain to be grow with catch calls,
         * we call resolve and reject after the corresponding handlers
         */
        
        public Job Then(Action<T> resolve, Action<Exception> reject)
        {
            // Uses the three-callback Done: an exception from resolve goes to the reject handler,
            // and an exception from the reject handler goes to rej as finalReject.
            return new Job(
                (res, rej) => {
                    Done(value => {
                        resolve(value);
                        res();
                    }, error => {
                        reject(error);
                        // Both branches resolve the returned job, so an error that the handler
                        // dealt with does not travel further down the chain.
                        res();
                    }, rej);
                }
            );
        }
        
        public Job Then(Func<T, Job> resolve, Func<Exception, Job> reject)
        {
            return new Job(
                (res, rej) => {
                    // An exception thrown while resolve runs goes to the reject handler, and one
                    // thrown by the reject handler goes to rej.
                    Done(value => {
                        resolve(value).Done(res, rej);
                    }, error => {
                        reject(error).Done(res, rej);
                    }, rej);
                }
            );
        }
        
        public Job<U> Then<U>(Func<T, Job<U>> resolve, Func<Exception, Job<U>> reject)
        {
            return new Job<U>(
                (res, rej) => {
                    Done(value => {
                        resolve(value).Done(res, rej);
                    }, error => {
                        reject(error).Done(res, rej);
                    }, rej);
                }
            );
        }
        
        public Job<U> Then<U>(Func<T, U> resolve, Func<Exception, U> reject)
        {
            return new Job<U>(
                (res, rej) => {
                    Done(value => {
                        res(resolve(value));
                    }, error => {
                        // The rejection is turned into a value, so the returned Job<U> resolves
                        // with whatever reject returns.
                        res(reject(error));
                    }, rej);
                }
            );
        }
        
        /*
         * Catch
         */
        
        public Job Catch(Action<Exception> reject)
        {
            // This job's value is discarded and the returned job resolves in both branches; it is
            // rejected only if the reject handler throws, because rej is passed as finalReject.
            return new Job(
                (res, rej) => {
                    Done(value => {
                        res();
                    }, error => {
                        reject(error);
                        res();
                    }, rej);
                }
            );
        }
        
        public IEnumerator WaitCoroutine(Action<T> onDone, Action<Exception> onError = null)
        {
            return Job.Wait(this, onDone, onError);
        }

        // ASYNC HANDLING
        
        /** async exec of resolve/reject */
        public void Done(Action<T> resolve, Action<Exception> reject)
        {
            // If the job has settled, the callbacks run at once on the caller's thread; otherwise
            // they run on the thread that settles the job. Null callbacks are skipped.
            state.Handle(resolve, reject);
        }
        
        /// <summary>
        /// finalReject receives exceptions thrown by reject itself. The public overload leaves it
        /// null, so such exceptions are caught and go nowhere.
        /// </summary>
        private void Done(Action<T> resolve, Action<Exception> reject, Action<Exception> finalReject)
        {
            state.Handle(resolve, reject, finalReject);
        }
        
        // IResponder implementation
        
        void IResponder<T>.Resolve(T value)
        {
            state.Resolve(value);
        }
        
        void IResponder<T>.Reject(Exception error)
        {
            state.Reject(error);
        }
        
        // PRIVATE 
        private IState state;
        
        /// <summary>
        /// The contract that each state implements; Resolve and Reject have an effect only on the
        /// pending state.
        /// </summary>
        private interface IState
        {
            void Handle(Action<T> resolve, Action<Exception> reject, Action<Exception> finalReject = null);
            void Resolve(T value);
            void Reject(Exception error);
        }
        
        // ON-PENDING
        
        private class PendingState: IState
        {
            /// <summary>
            /// Holds the handlers attached before the job settles. The list object is also the lock
            /// that guards the state swap.
            /// </summary>
            private List<Handler> handlers = new List<Handler>();
            
            private Job<T> owner;
            
            public PendingState(Job<T> owner)
            {
                this.owner = owner;
            }
            
            public void Handle(Action<T> resolve, Action<Exception> reject, Action<Exception> finalReject)
            {
                // Swapping the state under the lock that guards handlers makes Handle calls that
                // reach the new state run at once instead of being queued; so does a call that took
                // this state just before another thread swapped it.
                lock (handlers)
                {
                    // Checked inside the lock: the job is still pending only while owner.state is
                    // this object.
                    if (owner.state == this)
                    {
                        handlers.Add(new Handler(resolve, reject, finalReject));
                        return;
                    }
                }
                // The job has already settled, so the call is forwarded to the new state, which
                // runs the callbacks immediately.
                owner.state.Handle(resolve, reject, finalReject);
            }
            
            public void Resolve(T value)
            {
                lock (handlers)
                {
                    // A second settle that took this state too finds it swapped and does nothing.
                    if (owner.state != this) return;
                    owner.state = new ResolvedState(value);
                }
                // The loop runs outside the lock. After the swap, every Handle call sees the new
                // state and never adds to this list, so the list no longer changes.
                foreach (var h in handlers)
                {
                    // A handler with no resolve callback has nothing to run for a value.
                    if (h.resolve == null) continue;
                    try
                    {
                        // If resolve throws, the exception goes to reject; if reject throws in
                        // turn, that exception goes to finalReject.
                        h.resolve(value);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            if (h.reject != null) h.reject(e);
                        }
                        catch (Exception re)
                        {
                            if (h.finalReject != null) h.finalReject(re);
                        }
                    }
                }
            }
            
            public void Reject(Exception error)
            {
                lock (handlers)
                {
                    // A second settle that took this state too finds it swapped and does nothing.
                    if (owner.state != this) return;
                    owner.state = new RejectedState(error);
                }
                // Handlers run in the order they were added; each reject that throws passes its
                // exception to that handler's finalReject.
                foreach (var h in handlers)
                {
                    try
                    {
                        if (h.reject != null) h.reject(error);
                    }
                    catch (Exception re)
                    {
                        if (h.finalReject != null) h.finalReject(re);
                    }
                }
            }
            
            /// <summary>
            /// Records the three callbacks from one Handle call; any of them may be null.
            /// </summary>
            private struct Handler
            {
                public Action<T> resolve;
                public Action<Exception> reject;
                public Action<Exception> finalReject;
                public Handler(Action<T> resolve, Action<Exception> reject, Action<Exception> finalReject)
                {
                    this.resolve = resolve;
                    this.reject = reject;
                    this.finalReject = finalReject;
                }
            }
        }
        
        // ON-RESOLVED
        
        private class ResolvedState: IState
        {
            public ResolvedState(T value)
            {
                this.value = value;
            }
            
            /// <summary>
            /// Runs on the caller's thread with the stored value and uses the same chain as
            /// PendingState: resolve first, then reject on a throw, then finalReject.
            /// </summary>
            public void Handle(Action<T> resolve, Action<Exception> reject, Action<Exception> finalReject)
            {
                try
                {
                    if (resolve != null) resolve(value);
                }
                catch (Exception re)
                {
                    try
                    {
                        if (reject != null) reject(re);
                    } catch (Exception rre)
                    {
                        if (finalReject != null) finalReject(rre);
                    }
                }
            }
            
            /// <summary>
            /// Empty because a settled job keeps its first outcome.
            /// </summary>
            public void Resolve(T value)
            {
            }
            
            public void Reject(Exception error)
            {
            }
            
            private T value;
        }
        
        // ON-REJECTED
        
        private class RejectedState: IState
        {
            public RejectedState(Exception error)
            {
                this.error = error;
            }
            
            /// <summary>
            /// Only reject runs here, and finalReject if reject throws; resolve is never called.
            /// </summary>
            public void Handle(Action<T> resolve, Action<Exception> reject, Action<Exception> finalReject)
            {
                try
                {
                    if (reject != null) reject(error);
                } catch (Exception re)
                {
                    if (finalReject != null) finalReject(re);
                }
            }

            public void Resolve(T value)
            {
            }
            
            public void Reject(Exception error)
            {
            }
            
            private Exception error;
        }
    }
}
