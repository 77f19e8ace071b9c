/*
 * Keeps the scenes for agent and skin ids loaded additively while any caller asks for them, and
 * unloads each one about a second after the last request for it goes away. Callers put LoadRequest
 * objects into a shared static set. About 30 times a second, Update refreshes a countdown for each
 * requested id, starts at most one new scene load, moves every id through Unloaded, Loading,
 * Loaded and Unloading, and writes loaded and progress back into each request. TryGetAgent and
 * TryGetSkin succeed only once an id is Loaded and a LoadedAgent or LoadedSkin with that id has
 * registered itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Melvorio
{
    public class AgentLoading : MonoBehaviour {
        /// <summary>
        /// Must be assigned before Awake, which reads its keys to create one LoadState per id.
        /// </summary>
        public AgentIdsToScene idScenes;

        /// <summary>
        /// The tick length is in unscaled seconds, so ticks go on while Time.timeScale is zero.
        /// updsPerSecond ticks make about one second.
        /// </summary>
        private const float updIntervalSeconds = 0.0333f;
        private const int updsPerSecond = 30;

        private float timer = 0.0f;

        /// <summary>
        /// Per-id countdowns, in the order ids were first requested; this order decides which scene
        /// loads next.
        /// </summary>
        private List<KeepLoadedState> keepLoaded = new List<KeepLoadedState>();
        /// <summary>
        /// Rebuilt each tick from the ids whose countdown has not run out. Any Loaded id missing
        /// from it starts unloading.
        /// </summary>
        private List<string> keepIdsLoaded = new List<string>();

        #region Outside Interface

        /// <summary>
        /// Static and shared by all callers. LoadRequest does not override equality, so the set
        /// compares by reference: two requests for the same id both count, and adding the same
        /// request twice keeps one.
        /// </summary>
        private static HashSet<LoadRequest> loadReqs = new HashSet<LoadRequest>();

        /// <summary>
        /// The id must be Loaded here and also registered by a LoadedAgent in the loaded scene. If
        /// either check fails, this returns false with prefab null.
        /// </summary>
        public static bool TryGetAgent(string id, out GameAgent prefab) {
            if (loadStates.TryGetValue(id, out LoadState ls) && ls.phase == LoadPhase.Loaded && LoadedAgent.TryGetLoadedAgent(id, out LoadedAgent agent)) {
                prefab = agent.agentPrefab;
                return true;
            }

            prefab = null;
            return false;
        }

        public static bool TryGetSkin(string id, out SkinData skin) {
            if (loadStates.TryGetValue(id, out LoadState ls) && ls.phase == LoadPhase.Loaded && LoadedSkin.TryGetLoadedSkin(id, out LoadedSkin loadedSkin)) {
                skin = loadedSkin.skin;
                return true;
            }

            skin = null;
            return false;
        }

        /// <summary>
        /// Takes effect on the next tick. The request must be removed with RemoveRequest, or its id
        /// stays loaded.
        /// </summary>
        public static void RequestLoad(LoadRequest req) {
            loadReqs.Add(req);
        }

        /// <summary>
        /// After a request is removed, its id's scene unloads once its countdown runs out on later
        /// ticks.
        /// </summary>
        public static void RemoveRequest(LoadRequest req) {
            loadReqs.Remove(req);
            if (loadReqs.Count == 0) {
                // cleanup
                loadCounter = 0;
            }
        }

        /// <summary>
        /// A caller-owned handle; each tick, while it is in the set, Update writes loaded and
        /// progress into it.
        /// </summary>
        public class LoadRequest {
            private string id;
            public bool loaded;
            public float progress;

            public string Id { get { return id; } }

            public LoadRequest(string requestId) {
                id = requestId;
                loaded = false;
                progress = 0.0f;
            }

            /// <summary>
            /// Changing the id of a request already in the set is fine, because the set hashes by
            /// reference. The old id just stops being refreshed.
            /// </summary>
            public void ChangeId(string requestId) {
                id = requestId;
                loaded = false;
                progress = 0.0f;
            }

            /// <summary>
            /// Returns true for an empty array, since the loop finds no unloaded entry.
            /// </summary>
            public static bool AllLoaded(LoadRequest[] reqs) {
                for(int i = 0; i < reqs.Length; ++i) {
                    if (!reqs[i].loaded) {
                        return false;
                    }
                }
                return true;
            }
        }

        #endregion

        #region Load System

        /// <summary>
        /// Static and keyed by the ids from idScenes. Ids not in this dictionary are never loaded,
        /// and Update leaves their requests untouched.
        /// </summary>
        private static Dictionary<string, LoadState> loadStates = new Dictionary<string, LoadState>();
        /// <summary>
        /// Position in keepLoaded of the only entry that may start loading this tick. Each tick it is
        /// set to the first entry that is still unloaded or loading, so scenes start one at a time,
        /// in keepLoaded order.
        /// </summary>
        private static int loadCounter = 0;
        
        /// <summary>
        /// Each id cycles Unloaded, Loading, Loaded, Unloading and back to Unloaded.
        /// </summary>
        public enum LoadPhase {
            Unloaded,
            Loading,
            Loaded,
            Unloading
        }
        
        public class LoadState {
            public LoadPhase phase;
            /// <summary>
            /// The pending scene operation while Loading or Unloading; null in the other two
            /// phases.
            /// </summary>
            public AsyncOperation op;
        }

        /// <summary>
        /// Replaces every LoadState in the static dictionary with a fresh Unloaded one, so a second
        /// instance forgets phases set by an earlier one.
        /// </summary>
        private void Awake() {
            foreach (string key in idScenes.IdDict.Keys) {
                loadStates[key] = new LoadState();
            }
            // The position is in this instance's keepLoaded, which starts empty.
            loadCounter = 0;
        }
        
        void Update() {
            // Subtracting one interval instead of zeroing the timer keeps the average near 30
            // ticks a second. After a long frame, the leftover time runs extra ticks on the
            // following frames, one per frame.
            timer += Time.unscaledDeltaTime;

            if (timer < updIntervalSeconds) {
                return;
            }

            timer -= updIntervalSeconds;
            keepIdsLoaded.Clear();

            // Drops a null request, so the loops below can read req.Id.
            while (loadReqs.Contains(null)) {
                loadReqs.Remove(null);
            }
            
            // keepCountB grows as entries are added, so a second request for the same id finds the
            // entry the first one added instead of adding a duplicate.
            int keepCountB = keepLoaded.Count;
            foreach (LoadRequest req in loadReqs) {
                bool hasElement = false;
                
                for (int i = 0; i < keepCountB; ++i) {
                    KeepLoadedState kls = keepLoaded[i];
                    if (kls.id == req.Id) {
                        hasElement = true;
                        kls.counter = updsPerSecond;
                        // KeepLoadedState is a struct, so the changed copy must be written back to
                        // the list.
                        keepLoaded[i] = kls;
                    }
                }

                if (!hasElement) {
                    KeepLoadedState kls = new KeepLoadedState(req.Id, updsPerSecond);
                    keepLoaded.Add(kls);
                    keepCountB++;
                }
            }
            
            int keepCount = keepLoaded.Count;
            // Runs backwards so RemoveAt does not shift entries not yet visited. Trace: a request
            // refreshed to 30 is decremented to 29 in the same tick. After the request is removed,
            // the entry counts 28 down to 0 over 29 more ticks and is dropped on the next tick, at
            // -1.
            for(int i = keepCount - 1; i > -1; --i) {
                KeepLoadedState kls = keepLoaded[i];
                kls.counter--;

                if (kls.counter < 0) {
                    keepLoaded.RemoveAt(i);
                    keepCount--;
                } else {
                    keepIdsLoaded.Add(kls.id);
                    keepLoaded[i] = kls;
                }
            }

            // Finds the first id in keepLoaded whose scene is Unloaded or Loading. Loaded and
            // Unloading ids, and ids unknown to loadStates, are passed over.
            loadCounter = 0;
            while (loadCounter < keepCount && !(loadStates.TryGetValue(keepLoaded[loadCounter].id, out LoadState cs) && (cs.phase == LoadPhase.Unloaded || cs.phase == LoadPhase.Loading))) {
                loadCounter++;
            }
            // If that first id is still Loading, no other load starts this tick. An Unloading id
            // is passed over and waits its turn again once it reaches Unloaded.
            if(loadCounter < keepCount) {
                string id = keepLoaded[loadCounter].id;
                if (loadStates.TryGetValue(id, out LoadState ls) && ls.phase == LoadPhase.Unloaded && idScenes.IdDict.TryGetValue(id, out string sceneName)) {
                    ls.op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
                    ls.op.allowSceneActivation = true;
                    ls.phase = LoadPhase.Loading;
                }
            }
            
            // Advances every known id, requested or not. An id requested again while Unloading is
            // only reloaded after it reaches Unloaded.
            foreach(var state in loadStates) {
                string id = state.Key;
                LoadState loadState = state.Value;
                switch(loadState.phase) {
                    case LoadPhase.Loading: {
                        if (loadState.op.isDone) {
                            loadState.phase = LoadPhase.Loaded;
                            loadState.op = null;
                            loadCounter++;
                            // Runs after each finished load; the Unloading case below does the
                            // same after each finished unload.
                            UnloadAssets.UnloadUnusedAssetsAndTriggerGarbageCollection();
                        }
                        break;
                    }
                    case LoadPhase.Loaded: {
                        if(!keepIdsLoaded.Contains(id) && idScenes.IdDict.TryGetValue(id, out string sceneName)) {
                            loadState.op = SceneManager.UnloadSceneAsync(sceneName, UnloadSceneOptions.None);
                            loadState.phase = LoadPhase.Unloading;
                        }
                        break;
                    }
                    case LoadPhase.Unloading: {
                        if (loadState.op.isDone) {
                            loadState.op = null;
                            loadState.phase = LoadPhase.Unloaded;
                            UnloadAssets.UnloadUnusedAssetsAndTriggerGarbageCollection();
                        }
                        break;
                    }
                }
            }
            
            // Progress is 1 when Loaded, the async operation's progress while Loading, and 0 while
            // Unloaded or Unloading. So a request whose scene is being unloaded reads as not
            // loaded.
            foreach(LoadRequest req in loadReqs) {
                if (loadStates.TryGetValue(req.Id, out LoadState ls)) {
                    req.loaded = ls.phase == LoadPhase.Loaded;
                    req.progress = req.loaded ? 1.0f : ls.phase == LoadPhase.Loading ? ls.op.progress : 0.0f;
                }
            }
        }
        
        // id, and countdown in update ticks
        // as long as the countdown hasn't run out, keep the agent loaded
        public struct KeepLoadedState {
            public string id;
            public int counter;
            public KeepLoadedState(string id, int counter) {
                this.id = id;
                this.counter = counter;
            }
        }
        
        #endregion
    }
}
