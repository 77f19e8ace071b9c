/*
 * Implements a promise-like job that settles at most once, either resolved or rejected, and runs
 * the callbacks registered through Done or the Then, Catch, All and Race combinators. Each job
 * holds a state object. It starts as PendingState, which queues handlers, and is swapped under
 * that state's lock for a ResolvedState or RejectedState, which run any later handler at once on
 * the calling thread. Every combinator builds a new job whose executor registers on the source job
 * with Done and forwards the outcome, so chains are formed by nesting executors. Wait turns a job
 * into a coroutine enumerator that polls each frame until the job settles.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;

namespace Quatevik.Async {

	/// <summary>
	/// A "Promise" for final return values
	/// </summary> 
	public class Job : IResponder {
		
		/// <summary>
		/// Shared already-resolved job returned by Resolved(); ResolvedState ignores Resolve and
		/// Reject, so this instance never changes state.
		/// </summary>
		static Job ResolvedInst = new Job(new ResolvedState());
		
		/// <summary>
		/// After construction, only PendingState replaces this, and only while holding its
		/// handler-list lock.
		/// </summary>
		IState state;

		private interface IState {
			/// <summary>
			/// finalReject receives exceptions thrown by reject; when it is null, such exceptions
			/// are caught and dropped.
			/// </summary>
			void Handle(Action resolve, Action<Exception> reject, Action<Exception> finalReject = null);
			void Resolve();
			void Reject(Exception e);
		}

		private class PendingState : IState {
			
			struct Handler {
				public Handler(Action resolve, Action<Exception> reject, Action<Exception> finalReject) {
					this.resolve = resolve;
					this.reject = reject;
					this.finalReject = finalReject;
				}
				public Action resolve;
				public Action<Exception> reject;
				public Action<Exception> finalReject;
			}
			
			Job owner;
			/// <summary>
			/// Holds the handlers queued until the job settles; it is also the lock object that
			/// guards the state check and swap.
			/// </summary>
			List<Handler> handlers = new List<Handler>();
			
			public PendingState(Job owner) { this.owner = owner; }
			
			public void Handle(Action resolve, Action<Exception> reject, Action<Exception> finalReject) {
				lock (handlers) {
					// The owner's state is rechecked under the lock, so a handler is never queued
					// after the list has been taken for draining.
					if (owner.state == this) {
						handlers.Add(new Handler(resolve, reject, finalReject));
						return;
					}
				}
				// Settled by another thread since this state was taken: the new state runs the handler.
				owner.state.Handle(resolve, reject, finalReject);
			}
			/// <summary>
			/// The state is swapped under the lock, so later Handle calls go to the new state and
			/// a second settle that took this state too does nothing; handlers run outside the
			/// lock, on the thread that resolves.
			/// </summary>
			public void Resolve() {
				lock (handlers) {
					if (owner.state != this) return;
					owner.state = new ResolvedState();
				}
				// An exception from a handler's resolve goes to its reject, and one from reject
				// goes to finalReject. A handler with no resolve is skipped, even if it has a
				// reject.
				foreach (var h in handlers) {
					if (h.resolve != null) {
						try {
							h.resolve();
						} catch (Exception err) {
							try {
								if (h.reject != null) h.reject(err);
							} catch (Exception err2) {
								if (h.finalReject != null) h.finalReject(err2);
							}
						}
					}
				}
			}
			public void Reject(Exception e) {
				lock (handlers) {
					if (owner.state != this) return;
					owner.state = new RejectedState(e);
				}
				// Every queued reject sees the same exception e. No later Handle call adds to the
				// list, because the state has already moved on.
				foreach (var h in handlers) {
					try {
						if (h.reject != null) h.reject(e);
					} catch (Exception err2) {
						if (h.finalReject != null) h.finalReject(err2);
					}
				}
			}
		}

		private class ResolvedState : IState {
			/// <summary>
			/// Runs the callbacks immediately on the caller's thread, with the same exception
			/// routing as PendingState.Resolve.
			/// </summary>
			public void Handle(Action resolve, Action<Exception> reject, Action<Exception> finalReject) {
				try {
					if (resolve != null) resolve();
				} catch (Exception err) {
					try {
						if (reject != null) reject(err);
					} catch (Exception err2) {
						if (finalReject != null) finalReject(err2);
					}
				}
			}
			public void Resolve() { }
			public void Reject(Exception e) { }
		}

		private class RejectedState : IState {
			Exception error;
			public RejectedState(Exception error) { this.error = error; }
			/// <summary>
			/// The stored error is passed to each reject registered after settling; resolve is
			/// never called.
			/// </summary>
			public void Handle(Action resolve, Action<Exception> reject, Action<Exception> finalReject) {
				try {
					if (reject != null) reject(error);
				} catch (Exception err) {
					if (finalReject != null) finalReject(err);
				}
			}
			public void Resolve() { }
			public void Reject(Exception e) { }
		}
		
		private Job() {
			state = new PendingState(this);
		}
		private Job(IState state) {
			this.state = state;
		}
		
		/// <summary>
		/// The executor runs synchronously inside the constructor. An exception it throws rejects
		/// the job, unless the job already settled, in which case that Reject call is ignored.
		/// </summary>
		public Job(Action<Action, Action<Exception>> fn) : this() {
			try {
				fn(() => state.Resolve(), err => state.Reject(err));
			} catch (Exception err) {
				state.Reject(err);
			}
		}
		
		/// <summary>
		/// Hands the job itself to fn as the IResponder, so fn can settle it now or keep the
		/// reference and settle it later.
		/// </summary>
		public Job(Action<IResponder> fn) : this() {
			try {
				fn(this);
			} catch (Exception err) {
				state.Reject(err);
			}
		}
		
		/// <summary>
		/// Works like the executor constructor, with ctx passed through as the executor's third
		/// argument.
		/// </summary>
		public static Job New<Context>(Action<Action, Action<Exception>, Context> fn, Context ctx) {
			Job j = new Job();
			try {
				fn(() => j.state.Resolve(), err => j.state.Reject(err), ctx);
			} catch (Exception err) {
				j.state.Reject(err);
			}
			return j;
		}
		
		public static Job New<Context>(Action<IResponder, Context> fn, Context ctx) {
			Job j = new Job();
			try {
				fn(j, ctx);
			} catch (Exception err) {
				j.state.Reject(err);
			}
			return j;
		}
		
		public static Job Resolved() {
			return ResolvedInst;
		}
		
		public static Job<T> Resolved<T>(T value) {
			return Job<T>.Resolved(value);
		}
		
		public static Job Rejected(Exception error) {
			// Unlike Resolved(), this builds a new job on each call, since each one carries its
			// own error.
			return new Job(new RejectedState(error));
		}
		
		static T[] ToArray<T>(IEnumerable<T> list) {
			return new List<T>(list).ToArray();
		}
		
		/// <summary>
		/// Empty input resolves immediately. Otherwise remaining counts down atomically as jobs
		/// resolve: with three jobs it goes 3, 2, 1, 0, and the third resolution settles the
		/// result. The first rejection rejects it, and later outcomes are ignored.
		/// </summary>
		public static Job All(Job[] jobs) {
			if (jobs.Length == 0) return Resolved();
			return new Job((resolve, reject) => {
				int remaining = jobs.Length;
				foreach (Job job in jobs) {
					job.Done(() => {
						if (Interlocked.Decrement(ref remaining) <= 0) {
							resolve();
						}
					}, reject);
				}
			});
		}
		
		public static Job All(IEnumerable<Job> jobs) {
			return All(ToArray(jobs));
		}
		
		public static Job<T[]> All<T>(Job<T>[] jobs) {
			if (jobs.Length == 0) return Job<T[]>.Resolved(new T[0]);
			return new Job<T[]>((resolve, reject) => {
				// Results are stored by input position, so res keeps the order of jobs whatever
				// order they finish in.
				T[] res = new T[jobs.Length];
				int i0 = 0;
				int remaining = jobs.Length;
				foreach (var job in jobs) {
					// Copied on each iteration so that each callback writes its own slot.
					int i = i0++;
					job.Done(value => {
						res[i] = value;
						if (Interlocked.Decrement(ref remaining) <= 0) {
							resolve(res);
						}
					}, reject);
				}
			});
		}
		
		public static Job<T[]> All<T>(IEnumerable<Job<T>> jobs) {
			return All(ToArray(jobs));
		}
		
		public static Job AllParams(params Job[] jobs) {
			return All(jobs);
		}
		
		public static Job<T[]> AllParams<T>(params Job<T>[] jobs) {
			return All(jobs);
		}

		/// <summary>
		/// Returns the first job to resolve or reject
		/// </summary>
		public static Job Race(IEnumerable<Job> jobs) {
			// Every job reports to the same resolve and reject, and only the first call settles
			// the race; an empty sequence leaves the returned job pending.
			return new Job((resolve, reject) => {
				foreach (var job in jobs) job.Done(resolve, reject);
			});
		}

		public static Job<T> Race<T>(IEnumerable<Job<T>> jobs) {
			return new Job<T>((resolve, reject) => {
				foreach (var job in jobs) job.Done(resolve, reject);
			});
		}

		/// <summary>
		/// Allows waiting for a job to finish inside a coroutine.
		/// 
		/// Example: Replacement for async/await inside coroutines
		/// StartCoroutine(Job.Wait(SomeJobMethod(),
		///              value => Debug.Log("Got value: " + value),
		///              error => Debug.LogError("Got error: " + error)));
		/// </summary>
		public static IEnumerator Wait (Job job, Action<Exception> onError = null) {
			// Holds 0 while pending, 1 once resolved and 2 once rejected; it is set by the
			// callbacks on whichever thread settles the job.
			int state = 0;
			Exception error = null;
			// The job returned by Then is not kept; its callbacks only record the outcome for the
			// polling loop below.
			job.Then(
				() => { state = 1; }, 
				err => { state = 2; error = err; }
			);
			while (state == 0) yield return null; // wait till done
			if (state == 2 && onError != null) onError(error);
		}
		public IEnumerator WaitCoroutine (Action<Exception> onError = null) {
			return Wait(this, onError);
		}
		public static IEnumerator Wait<T> (Job<T> job, Action<T> onDone, Action<Exception> onError = null) {
			int state = 0;
			T value = default(T);
			Exception error = null;
			job.Then(
				v => { state = 1; value = v; },
				err => { state = 2; error = err; }
			);
			while (state == 0) yield return null; // wait till done
			// An exception thrown by onDone is also routed to onError.
			if (state == 2) {
				if (onError != null) onError(error);
			} else {
				if (onDone != null) {
					try {
						onDone(value);
					} catch (Exception err) {
						if (onError != null) onError(err);
					}
				}
			}
		}
		
		public Job Then(Action resolve) {
			return new Job((res, rej) => {
				// An exception from resolve is caught by the state and passed to rej, rejecting
				// the new job; a rejection of this job passes straight through.
				Done(() => { resolve(); res(); }, rej);
			});
		}
		
		public Job Then(Func<Job> resolve) {
			return new Job((res, rej) => {
				Done(() => {
					// Flattens the inner job: the outer job settles with whatever the job returned
					// by resolve settles with.
					resolve().Done(res, rej);
				}, rej);
			});
		}
		
		public Job<T> Then<T>(Func<Job<T>> resolve) {
			return new Job<T>((res, rej) => {
				Done(() => {
					resolve().Done(res, rej);
				}, rej);
			});
		}

		public Job<T> Then<T>(Func<T> resolve) {
			return new Job<T>((res, rej) => {
				Done(() => res(resolve()), rej);
			});
		}

		public Job Then(Action resolve, Action<Exception> reject) {
			return new Job((res, rej) => {
				// A rejection is recovered: reject runs and the new job resolves. An exception
				// thrown by resolve is also handed to reject, and one thrown by reject goes to rej
				// as finalReject.
				Done(() => { resolve(); res(); }, err => { reject(err); res(); }, rej);
			});
		}
		
		public Job Then(Func<Job> resolve, Func<Exception, Job> reject) {
			return new Job((res, rej) => {
				Done(() => {
					resolve().Done(res, rej);
				}, err => {
					reject(err).Done(res, rej);
				}, rej);
			});
		}
		
		public Job<T> Then<T>(Func<Job<T>> resolve, Func<Exception, Job<T>> reject) {
			return new Job<T>((res, rej) => {
				Done(() => {
					resolve().Done(res, rej);
				}, err => {
					reject(err).Done(res, rej);
				}, rej);
			});
		}
		
		public Job<T> Then<T>(Func<T> resolve, Func<Exception, T> reject) {
			return new Job<T>((res, rej) => {
				// reject maps the error to a replacement value, which then resolves the new job.
				Done(() => res(resolve()), err => res(reject(err)), rej);
			});
		}
		
		public Job Catch (Action<Exception> reject) {
			return new Job((res, rej) => {
				// Resolutions pass through. A rejection runs the handler and then resolves the new
				// job, while an exception from the handler rejects it.
				Done(res, err => { reject(err); res(); }, rej);
			});
		}
		
		/// <summary>
		/// An exception from resolve goes to reject. An exception from reject is caught and
		/// dropped, because no finalReject is given.
		/// </summary>
		public void Done(Action resolve, Action<Exception> reject) {
			state.Handle(resolve, reject);
		}
		
		/// <summary>
		/// The combinators use this three-callback form; its finalReject lets a failing recovery
		/// handler reject the chained job.
		/// </summary>
		private void Done(Action action, Action<Exception> reject, Action<Exception> finalReject) {
			state.Handle(action, reject, finalReject);
		}
		
		/// <summary>
		/// Settling is delegated to the current state, so repeat calls after the first are no-ops.
		/// </summary>
		void IResponder.Resolve() { state.Resolve(); }
		
		void IResponder.Reject(Exception error) { state.Reject(error); }
	
	}
}
