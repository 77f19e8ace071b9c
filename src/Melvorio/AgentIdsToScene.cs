/*
 * Turns a text asset of "id:scene" lines into a dictionary from ids to scene names. The dictionary
 * is built once, on the first read of IdDict, and kept for the life of the asset. AgentLoading
 * uses its keys as the loadable ids and its values as the scene to load for each.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "AgentIdsToScene", menuName = "ScriptableObjects/AgentIdsToScene", order = 2)]
    public class AgentIdsToScene : ScriptableObject {
        public TextAsset scenesConfigFile;

        private Dictionary<string, string> idDict;
        public Dictionary<string, string> IdDict {
            get {
                // If scenesConfigFile is null here, the dictionary stays empty and is never
                // rebuilt, even if a file is assigned later.
                if (idDict == null) {
                    idDict = new Dictionary<string, string>();
                    AddConfigFileScenes();
                }
                return idDict;
            }
        }

        void AddConfigFileScenes() {
            if (scenesConfigFile != null) {
                // Splitting only on '\n' leaves a trailing '\r' on Windows line endings, and the
                // Trim calls below remove it.
                string[] splt = scenesConfigFile.text.Split('\n');
                for (int i = 0; i < splt.Length; ++i) {
                    string line = splt[i];
                    if (string.IsNullOrWhiteSpace(line)) {
                        continue;
                    }
                    // This check runs on the untrimmed line, so "  # note" is not treated as a
                    // comment.
                    if (line.StartsWith("#")) {
                        continue;
                    }
                    
                    string[] kv = line.Split(':');
                    // "hero: HeroScene" gives key "hero" and value "HeroScene". "a:b:c" keeps only
                    // "b", a line without a colon is skipped, and a repeated key keeps the later
                    // line's value.
                    if (kv.Length > 1) {
                        // Reading IdDict here does not recurse, because idDict is assigned before
                        // this method runs.
                        IdDict[kv[0].Trim()] = kv[1].Trim();
                    }
                }
            }
        }
    }
}
