/*
 * Caches one Reader per TextAsset in a static dictionary, in the same way as the JSON cache, but
 * skips assets whose text is empty or whitespace.
 */
using System.Collections.Generic;
using UnityEngine;

using Melvorio.BulkSerialize;

namespace Melvorio
{
	public class PreloadReaders
	{
		private static Dictionary<TextAsset, Reader> preloaded = new Dictionary<TextAsset, Reader>();

		public static void Preload(TextAsset ta)
		{
			if (preloaded.ContainsKey(ta))
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(ta.text))
			{
				return;
			}

			preloaded[ta] = new Reader(ta.text);
		}

		public static void UnPreload(TextAsset ta)
		{
			preloaded.Remove(ta);
		}

		/// <summary>
		/// For an empty or whitespace asset this returns false with r null and caches nothing, so
		/// each later call checks the text again.
		/// </summary>
		public static bool GetOrPreload(TextAsset ta, out Reader r)
		{
			if (preloaded.TryGetValue(ta, out r))
			{
				return true;
			}

			if (string.IsNullOrWhiteSpace(ta.text))
			{
				return false;
			}

			r = new Reader(ta.text);
			preloaded[ta] = r;
			return true;
		}

		public static void ReloadAll()
		{
			foreach (var ta in new List<TextAsset>(preloaded.Keys))
			{
				preloaded[ta] = new Reader(ta.text);
			}
		}
	}
}
