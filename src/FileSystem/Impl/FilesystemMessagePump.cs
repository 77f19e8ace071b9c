using UnityEngine;
using System.Collections.Generic;
using System;

namespace FileSystem.Impl
{
	public class FilesystemMessagePump : MonoBehaviour
	{
		/// <summary>
		/// The first access creates a GameObject, so it must happen on the main thread. Unity's
		/// null check also treats a destroyed instance as null and builds a new one.
		/// </summary>
		public static FilesystemMessagePump Instance
		{
			get{
				if (instance == null) { 
					var go = new GameObject("FilesystemMessagePump");
					instance = go.AddComponent<FilesystemMessagePump>();
					DontDestroyOnLoad(instance);
				}

				return instance;
			}
		}

		public void AddListener(FilesystemMessagePump.IListener listener)
		{
			lock (listeners) {
				listeners.Add (listener);
			}
		}

		public void RemoveListener(FilesystemMessagePump.IListener listener)
		{
			// Do not remove, but just clear the entry, as the Update() loop might be
			// iterating the listeners list. We will remove cleared entries
			// in the Update() call.
			lock (listeners) {
				int index = listeners.IndexOf (listener);
				if (index != -1) {
					listeners [index] = null;
				}
			}
		}

		private void Update()
		{
			lock(listeners)
			{
				// Remove old, dead entries by shuffling all live entries back.
				int index = 0;
				// Example: [A, null, B] becomes [A, B, B] after the loop, then RemoveRange(2, 1)
				// leaves [A, B]. Listeners added during the loop sit past oldCount and are first
				// updated next frame.
				int oldCount = listeners.Count;
				for (int i = 0; i < oldCount; i++) {
					var listener = listeners [i];
					if (listener != null) {
						listeners [index++] = listener;
						// An exception from one listener is logged and does not stop the others.
						try {
								
							if (listener.WantsUpdate)
							{
								listener.Update ();
							}
						} catch(Exception e) {
							Debug.LogException (e);
						}
					}
				}

				if (index != oldCount) {
					// We compacted the list - remove dead entries
					listeners.RemoveRange (index, oldCount - index);
				}
			}
		}

		private void OnApplicationQuit()
		{
			// Last chance for listeners to write what changed in the final frame.
			lock (listeners) {
				foreach (var listener in listeners) {
					if (listener != null) {
						listener.Destroyed ();
					}
				}
			}
		}

		public interface IListener
		{
			bool WantsUpdate { get; }
			void Update ();
			void Destroyed();
		}

		private List<IListener> listeners = new List<IListener> ();
		private static FilesystemMessagePump instance = null;

	}
}
