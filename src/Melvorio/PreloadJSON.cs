/*
 * Caches parsed JSON per TextAsset in a static dictionary, so each asset is deserialized once and
 * the result is shared. Entries can be added ahead of time, fetched with parse-on-miss, removed,
 * or re-parsed in bulk.
 */
using MiniJSON;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class PreloadJSON
	{
		private static Dictionary<TextAsset, System.Object> preloaded = new Dictionary<TextAsset, System.Object>();

		public static void PreloadJSONObject(TextAsset ta)
		{
			if (preloaded.ContainsKey(ta))
			{
				return;
			}

			preloaded[ta] = Json.Deserialize(ta.text, true);
		}
		public static void UnPreloadJSONObject(TextAsset ta)
		{
			preloaded.Remove(ta);
		}
		public static System.Object GetOrLoadJSON(TextAsset ta)
		{
			System.Object obj;
			if (preloaded.TryGetValue(ta, out obj))
			{
				return obj;
			}

			obj = Json.Deserialize(ta.text, true);
			preloaded[ta] = obj;

			return obj;
		}

		public static void ReloadAll()
		{
			// Keys are copied first so that the dictionary is not written while its key collection
			// is being enumerated.
			foreach (var ta in new List<TextAsset>(preloaded.Keys))
			{
				preloaded[ta] = Json.Deserialize(ta.text, true);
			}
		}
	}
}
