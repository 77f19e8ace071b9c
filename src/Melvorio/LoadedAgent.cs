/*
 * Lets a scene announce the agent prefab it carries. Each LoadedAgent adds itself to a static
 * table keyed by agentId when enabled, and removes itself when destroyed. AgentLoading.TryGetAgent
 * reads this table, so agentId must match the id used to request the scene.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class LoadedAgent : MonoBehaviour {
        public string agentId;
        public GameAgent agentPrefab;
        
        // statics

        private static Dictionary<string, LoadedAgent> loadedAgents = new Dictionary<string, LoadedAgent>();

        /// <summary>
        /// The first instance for an id wins. A later one with the same id is ignored, and
        /// re-enabling a registered instance adds nothing.
        /// </summary>
        private static void AgentLoaded(LoadedAgent la) {
            if (loadedAgents.ContainsKey(la.agentId)) {
                return;
            }
            loadedAgents.Add(la.agentId, la);
        }

        /// <summary>
        /// Removes the entry only when this exact instance is registered, so destroying an ignored
        /// duplicate leaves the first one in place. Disabling alone does not remove it.
        /// </summary>
        private static void AgentUnloaded(LoadedAgent la) {
            if (loadedAgents.ContainsValue(la)) {
                loadedAgents.Remove(la.agentId);
            }
        }

        public static bool CheckAgentLoaded(string id) {
            return loadedAgents.ContainsKey(id);
        }

        public static bool TryGetLoadedAgent(string id, out LoadedAgent la) {
            return loadedAgents.TryGetValue(id, out la);
        }
        
        // unity interface

        void OnEnable() {
            AgentLoaded(this);
        }

        private void OnDestroy() {
            AgentUnloaded(this);
        }
    }
}
