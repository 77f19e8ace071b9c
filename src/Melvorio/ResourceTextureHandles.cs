/*
 * Loads textures from Resources asynchronously and shares one reference-counted load per path.
 * GetResourceHandle returns a Handle that increments the count; Handle.Clear decrements it, and at
 * zero the texture is unloaded. Loading advances only when UpdateLoad is called. That call also
 * drops entries that end up Unloaded, through failure or release, so the next request for that
 * path starts a fresh load. A Handle's Value stays null until its state is Loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class ResourceTextureHandles
	{
		public class Handle
		{
			private TexState state;
			/// <summary>
			/// The parameter is System.Object because TexState is private and cannot appear in a
			/// public constructor's signature; anything other than a TexState fails the cast.
			/// </summary>
			public Handle(System.Object state)
			{
				this.state = (TexState)state;
				this.state.IncRef();
			}

			public void Clear()
			{
				// The field is cleared before DecRef, so a second Clear does nothing and cannot
				// decrement the count twice.
				if (state != null)
				{
					var s = state;
					state = null;
					s.DecRef();
				}
			}

			public Texture Value
			{
				get
				{
					if (state == null)
					{
						return null;
					}

					if (state.status == TexStatus.Loaded)
					{
						return state.tex;
					}

					return null;
				}
			}
		}

		enum TexStatus
		{
			Unloaded,
			Loading,
			Loaded,
		}

		private class TexState
		{
			public string resPath;
			public int holders;
			public Texture2D tex;
			public TexStatus status { get; private set; }
			private ResourceRequest rr;
			public TexState(string resourcePath)
			{
				resPath = resourcePath;
				rr = Resources.LoadAsync<Texture2D>(resPath);
				status = TexStatus.Loading;
			}

			public void IncRef()
			{
				holders += 1;
			}

			public void DecRef()
			{
				holders -= 1;
				// With two handles on one path, clearing the first leaves holders at 1; clearing
				// the second reaches 0 and unloads.
				if (holders == 0)
				{
					Unload();
				}
				else if (holders < 0)
				{
					Debug.LogError("Incorrect reference count for " + resPath);
				}
			}

			public void UpdState()
			{
				// A failed load ends as Unloaded, so the same UpdateLoad call removes the entry
				// and a later request retries.
				if (status == TexStatus.Loading && rr.isDone)
				{
					tex = rr.asset as Texture2D;
					if (tex != null)
					{
						status = TexStatus.Loaded;
						return;
					}

					Debug.LogError("Texture " + resPath + " was not loaded correctly");
					status = TexStatus.Unloaded;
				}
			}

			public void Unload()
			{
				if (tex != null)
				{
					Resources.UnloadAsset(tex);
					rr = null;
					tex = null;
				}

				status = TexStatus.Unloaded;
			}
		}

		private static Dictionary<string, TexState> textures = new Dictionary<string, TexState>();

		public static void UpdateLoad()
		{
			List<TexState> toRemove = null;

			// Removal waits for a second pass because the dictionary cannot change while it is
			// enumerated.
			foreach (var textureStateTuple in textures)
			{
				var state = textureStateTuple.Value;
				state.UpdState();

				if (state.status == TexStatus.Unloaded)
				{
					if (toRemove == null)
					{
						toRemove = new List<TexState>();
					}

					toRemove.Add(state);
				}
			}

			if (toRemove != null)
			{
				foreach (var state in toRemove)
				{
					textures.Remove(state.resPath);
				}
			}
		}

		public static Handle GetResourceHandle(string path)
		{
			TexState state;
			// An Unloaded entry is replaced; handles still held on the old state keep returning
			// null.
			if (!textures.TryGetValue(path, out state) || state.status == TexStatus.Unloaded)
			{
				textures[path] = state = new TexState(path);
			}
			return new Handle(state);
		}
	}
}
