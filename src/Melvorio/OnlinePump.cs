/*
 * Lets callers request callbacks that run later inside a MonoBehaviour Update on the Unity thread.
 * Each Get*Signal call creates a listener, registers it on a single pump object created on first
 * use through the network layer's RunOnUnityThread, and returns it as a handle. Set or Push marks
 * the listener and may store a value, and the next Update fires it once, however often it was
 * signalled in between. Stop flags a listener for removal at the next Update. The component
 * disables itself when no listeners remain and is re-enabled by each registration.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace Melvorio {

public class OnlinePump : MonoBehaviour {
	#region Interfaces

	public interface IBaseSignal {
		void Stop();
	}

	public interface ISignal : IBaseSignal {
		void Set();
	}

	public interface ISignal<T> : IBaseSignal {
		void Set(T value);
	}

	public interface IPushSignal<T> : IBaseSignal {
		void Push(T value);
	}

	public interface IPushSignal<T, U> : IBaseSignal {
		void Push(T value);
	}


	public interface IUpdateTag {
		void Stop();
	}

	#endregion

	/// <summary>
	/// WantsUpdate is cleared before DoFire runs, so a Set made during the callback schedules
	/// another fire on a later Update.
	/// </summary>
	private abstract class RealListener : IBaseSignal {
		public bool WantsUpdate { get; private set; }
		public bool DeleteThis { get; private set; }

		protected void SignalUpdate() {
			WantsUpdate = true;
		}

		public void Stop() {
			DeleteThis = true;
		}

		public void Fire() {
			WantsUpdate = false;
			DoFire();
		}
		
		protected abstract void DoFire();
	}

	private class Listener : RealListener, ISignal {
		private Action func;
		public Listener(Action func) {
			this.func = func;
		}
		public void Set() { SignalUpdate(); }

		protected override void DoFire() {
			func();
		}
	}

	/// <summary>
	/// Set overwrites any value not yet delivered; DoFire hands the latest value to func and resets
	/// the stored value to baseValue under the same lock.
	/// </summary>
	private class Listener<T> : RealListener, ISignal<T> {
		private Action<T> func;
		private T value;
		private T baseValue;
		private object lockObj = new object();
		public Listener(Action<T> func, T baseValue) {
			this.func = func;
			this.value = this.baseValue = baseValue;
		}
		public void Set(T value) {
			lock(lockObj) {
				this.value = value;
				SignalUpdate();
			}
		}

		protected override void DoFire() {
			T useValue;
			lock(lockObj) {
				useValue = value;
				value = baseValue;
			}
			func(useValue);
		}
	}
	
	/// <summary>
	/// Pushes between fires are folded with composer, starting from baseValue. For example, with
	/// (a, b) =&gt; a + b and a base of 0, pushes of 2 and 3 deliver 5, and the value then resets
	/// to 0.
	/// </summary>
	private class PushListener<T> : RealListener, IPushSignal<T> {
		private Action<T> func;
		private Func<T, T, T> composer;
		private T value;
		private T baseValue;
		private object lockObj = new object();
		public PushListener(Action<T> func, Func<T, T, T> composer, T baseValue) {
			this.func = func;
			this.composer = composer;
			this.value = this.baseValue = baseValue;
		}
		public void Push(T value) {
			lock(lockObj) {
				this.value = composer(this.value, value);
				SignalUpdate();
			}
		}
	
		protected override void DoFire() {
			T useValue;
			lock(lockObj) {
				useValue = value;
				value = baseValue;
			}
			func(useValue);
		}
	}

	/// <summary>
	/// Here the accumulator type U differs from the pushed type T. clear supplies a fresh
	/// accumulator at construction and after each fire, for example an empty collection that
	/// composer adds to.
	/// </summary>
	private class PushListener<T, U> : RealListener, IPushSignal<T, U> {
		private Action<U> func;
		private Func<U, T, U> composer;
		private Func<U> clear;
		private U value;
		private object lockObj = new object();
		public PushListener(Action<U> func, Func<U, T, U> composer, Func<U> clear) {
			this.func = func;
			this.composer = composer;
			this.clear = clear;
			value = clear();
		}
		public void Push(T value) {
			lock(lockObj) {
				this.value = composer(this.value, value);
				SignalUpdate();
			}
		}
	
		protected override void DoFire() {
			U useValue;
			lock(lockObj) {
				useValue = value;
				value = clear();
			}
			func(useValue);
		}
	}

	private class UpdateTag : IUpdateTag {
		public bool IsDone { get; private set; }
		public void Stop() { IsDone = true; }
	}

	/// <summary>
	/// activeListeners holds every registered listener, and listenerList is a reused scratch list
	/// of the listeners due to fire this frame.
	/// </summary>
	private List<RealListener> activeListeners = new List<RealListener>();
	private List<RealListener> listenerList = new List<RealListener>();


	private static OnlinePump instance;

	private void AddListener(RealListener listener) {
		activeListeners.Add(listener);
		enabled = true;
	}
	/// <summary>
	/// Update first compacts and collects, then fires. Listeners added during firing are placed
	/// beyond count and are handled on the next frame. DeleteThis is checked again because an
	/// earlier callback may have stopped a listener. Exceptions are logged so that one failing
	/// callback does not stop the rest.
	/// </summary>
	private void Update() {
		listenerList.Clear();
		int cur = 0;
		int count = activeListeners.Count;
		for(int i = 0; i < count; ++i) {
			var listener = activeListeners[i];
			if(!listener.DeleteThis) {
				// Compaction is done in place: survivors shift toward the front in order. For
				// example, [A, B(stopped), C] becomes [A, C] with cur at 2, and the tail is then
				// removed.
				activeListeners[cur++] = listener;
				if(listener.WantsUpdate) {
					listenerList.Add(listener);
				}
			}
		}
		if(cur != count) {
			activeListeners.RemoveRange(cur, count - cur);
		}

		if(listenerList.Count > 0) {
			foreach(var listener in listenerList) {
				try {
					if(!listener.DeleteThis) {
						listener.Fire();
					}
				} catch(Exception e) {
					Debug.LogException(e);
				}
			}
		}

		// AddListener sets enabled again, so disabling here only pauses Update until the next
		// registration.
		if(activeListeners.Count == 0) {
			enabled = false;
		}
	}
    
    /// <summary>
    /// The first call to f comes only after one full interval. Stop takes effect at the next wake,
    /// and the coroutine then ends without calling f. Coroutines keep running while the component
    /// is disabled, so intervals continue even when no listeners are registered.
    /// </summary>
    private IEnumerator IntervalRoutine(UpdateTag tag, float interval, Action f) {
		var waiter = new WaitForSeconds(interval);
		yield return waiter;
        while(!tag.IsDone) {
			f();
            yield return waiter;
		}
    }

	/// <summary>
	/// Returns the listener at once, while registration may run later on the Unity thread; a Set
	/// made before then still marks the listener, and it fires after it is added.
	/// </summary>
	private static T PushNewListener<T>(T l) where T : RealListener {
		GetInstance(inst => inst.AddListener(l));
		return l;
	}

	private static void GetInstance(Action<OnlinePump> f) {
		SlapNetwork.SlapNet.RunOnUnityThread(() => {
			if(instance != null) {
				f(instance);
				return;
			}

			var go = new GameObject("OnlinePump");
			instance = go.AddComponent<OnlinePump>();
			// DontDestroyOnLoad keeps the single pump alive across scene loads, so handles already
			// given out keep working.
			DontDestroyOnLoad(instance);
			f(instance);
		});
	}

	#region Public Interface Methods

	public static ISignal GetSignal(Action f) {
		return PushNewListener(new Listener(f));
	}
	public static ISignal<T> GetSignal<T>(Action<T> f, T baseValue = default(T)) {
		return PushNewListener(new Listener<T>(f, baseValue));
	}
	public static IPushSignal<T> GetPushSignal<T>(Action<T> f, Func<T, T, T> composer, T baseValue = default(T)) {
		return PushNewListener(new PushListener<T>(f, composer, baseValue));
	}
	public static IPushSignal<T, U> GetPushSignal<T, U>(Action<U> f, Func<U, T, U> composer, Func<U> clear) {
		return PushNewListener(new PushListener<T, U>(f, composer, clear));
	}

	public static IUpdateTag UpdateInterval(float time, Action f) {
		var ret = new UpdateTag();
		GetInstance(inst => { inst.StartCoroutine(inst.IntervalRoutine(ret, time, f)); });
		return ret;
	}

	#endregion
}

}
