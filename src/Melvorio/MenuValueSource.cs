/*
 * Observable value component: holds CurrentValue and a list of callbacks that are called on every
 * push. Registering returns a Tag that reads the value, pushes changes without calling its own
 * callback back, and removes that callback on Clear. PushValue and PushAndRegister reach every
 * listener.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{

public abstract class MenuValueSource<T> : MonoBehaviour
{
	public class Tag
	{
		private MenuValueSource<T> owner;

		private Callback src;

		/// <summary>
		/// Passed along with every change pushed through this Tag, so listeners can tell where the
		/// change came from.
		/// </summary>
		private object ctx;

		public T Value
		{
			get
			{
				return owner.CurrentValue;
			}
			set
			{
				owner.PushChange(src, value, ctx);
			}
		}

		public Tag(MenuValueSource<T> owner, Callback src, object ctx)
		{
			this.owner = owner;
			this.src = src;
			this.ctx = ctx;
		}

		public void PushChange(T newValue)
		{
			owner.PushChange(src, newValue, ctx);
		}

		public void Clear()
		{
			if (owner != null)
			{
				// Removes by delegate equality; since RegisterListener skips duplicates, two Tags
				// holding the same callback share one entry, and the first Clear removes it for
				// both.
				owner.sources.Remove(src);
				owner = null;
				src = null;
			}
		}
	}

	public delegate void Callback(T value, object ctx);

	private List<Callback> sources = new List<Callback>();

	public T CurrentValue { get; private set; }

	public Tag RegisterListener(Callback source, object ctx = null)
	{
		// A callback already in the list isn't added again, but a new Tag is still returned.
		if (!sources.Contains(source))
		{
			sources.Add(source);
		}
		return new Tag(this, source, ctx);
	}

	public Tag RegisterListener(Action<T> source, object ctx = null)
	{
		// Each call wraps the Action in a new delegate, so registering the same Action twice adds
		// two entries.
		return RegisterListener(delegate(T v, object c)
		{
			source(v);
		}, ctx);
	}

	public Tag PushAndRegister(T newValue, Callback listener, object ctx = null)
	{
		// The value is pushed before the listener joins, so the new listener isn't called for its
		// own seed value; the Tag is registered without ctx.
		PushChange(null, newValue, ctx);
		return RegisterListener(listener);
	}

	public Tag PushAndRegister(T newValue, Action<T> listener, object ctx = null)
	{
		return PushAndRegister(newValue, delegate(T v, object c)
		{
			listener(v);
		}, ctx);
	}

	public void PushValue(T newValue, object ctx = null)
	{
		PushChange(null, newValue, ctx);
	}

	private void PushChange(Callback source, T newValue, object ctx)
	{
		// CurrentValue changes before notification, so listeners that read it see the new value;
		// pushing an unchanged value still notifies.
		CurrentValue = newValue;
		foreach (Callback source2 in sources)
		{
			// Skips only the pushing Tag's callback; a null source, as from PushValue, reaches
			// everyone.
			if (source2 != source)
			{
				source2(newValue, ctx);
			}
		}
	}
}
}
