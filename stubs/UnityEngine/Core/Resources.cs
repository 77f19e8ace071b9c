// Stand-in for UnityEngine.Resources (Unity is not available here): loads from a registry that the host fills
// (UnityStandIn.Player.RegisterResource); a path with nothing registered gives null, as in Unity.
using System;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, List<Object>> registry = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);

        internal static string Key(string path) => path.Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null || !registry.TryGetValue(Key(path), out List<Object> assets))
            {
                return null;
            }
            foreach (Object asset in assets)
            {
                if (asset.dead)
                {
                    continue;
                }
                if (systemTypeInstance.IsInstanceOfType(asset))
                {
                    return asset;
                }
                if (asset is GameObject go && !typeof(GameObject).IsAssignableFrom(systemTypeInstance))
                {
                    Component c = go.GetComponent(systemTypeInstance);
                    if (c != null)
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(() => Load(path, typeof(T)));

        /// <summary>
        /// The body is empty in this stub, so the asset stays loaded and is not marked dead, while
        /// Unity unloads it from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload)
        {
        }

        /// <summary>
        /// This stub unloads nothing, while Unity unloads every asset that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation(null);

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var all = new List<Object>(Loop.FindAll(typeof(T), true, false, true));
            foreach (List<Object> assets in registry.Values)
            {
                all.AddRange(assets.FindAll(a => !a.dead && a is T && !all.Contains(a)));
            }
            return all.ConvertAll(o => (T)o).ToArray();
        }
    }
}
