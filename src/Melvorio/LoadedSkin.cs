/*
 * Lets a scene announce the SkinData it carries. Each LoadedSkin adds itself to a static table
 * keyed by skinId when enabled, and removes itself when destroyed. AgentLoading.TryGetSkin reads
 * this table, so skinId must match the id used to request the scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melvorio
{
    public class LoadedSkin : MonoBehaviour {
        public string skinId;
        public SkinData skin;

        // statics

        private static Dictionary<string, LoadedSkin> loadedSkins = new Dictionary<string, LoadedSkin>();

        /// <summary>
        /// The first instance for an id wins. A later one with the same id is ignored, and
        /// re-enabling a registered instance adds nothing.
        /// </summary>
        private static void SkinLoaded(LoadedSkin ls) {
            if (loadedSkins.ContainsKey(ls.skinId)) {
                return;
            }
            loadedSkins.Add(ls.skinId, ls);
        }

        /// <summary>
        /// Removes the entry only when this exact instance is registered, so destroying an ignored
        /// duplicate leaves the first one in place. Disabling alone does not remove it.
        /// </summary>
        private static void SkinUnloaded(LoadedSkin ls) {
            if (loadedSkins.ContainsValue(ls)) {
                loadedSkins.Remove(ls.skinId);
            }
        }

        public static bool CheckSkinLoaded(string id) {
            return loadedSkins.ContainsKey(id);
        }

        public static bool TryGetLoadedSkin(string id, out LoadedSkin ls) {
            return loadedSkins.TryGetValue(id, out ls);
        }
        
        // unity interface

        void OnEnable() {
            SkinLoaded(this);
        }

        private void OnDestroy() {
            SkinUnloaded(this);
        }
    }
}
