/*
 * Adds MonoBehaviour extension methods that wrap an IEnumerator routine in a Task and start that
 * Task as a Unity coroutine, and exposes two static marker objects.
 */
using UnityEngine;
using System.Collections;

namespace CielaSpike {
	public static class Ninja {
		
		/// <summary>
		/// Plain object instances carry no data, so only their reference identity tells them apart.
		/// </summary>
		public static readonly object JumpToUnity = new object();
		
		public static readonly object JumpBack = new object();
		
	}
	
	/// <summary>
	/// Contains the extension method StartCoroutineAsync() for MonoBehaviour.
	/// </summary>
	public static class ThreadNinjaMonoBehaviourExtensions {
		
		public static Coroutine StartCoroutineAsync(this MonoBehaviour behaviour, IEnumerator routine, out Task task)
		{
			task = new Task (routine);
			return behaviour.StartCoroutine(task);
		}
		public static Coroutine StartCoroutineAsync(this MonoBehaviour behaviour, IEnumerator routine)
		{
			// With this overload the caller never gets the Task handle.
			Task dummy;
			return StartCoroutineAsync (behaviour, routine, out dummy);
		}
		
	}
}
