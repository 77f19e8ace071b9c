/*
 * Root table of game content linking the character, stage, music and item data. The id lookups
 * scan the arrays in order and return the first match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class GameMetaData : ScriptableObject
    {
        public CharacterMetaData[] characterMetas;
        public StageMetaData[] stageMetas;
        public MusicMetaData musicMeta;
        public ItemMetaData itemMeta;

        /// <summary>
        /// Logs a warning and returns null when no character has the id; GetStageById does the same
        /// for stages.
        /// </summary>
        public CharacterMetaData GetCharacterById(string id)
        {
            foreach(CharacterMetaData meta in characterMetas)
            {
                if(meta.id == id)
                {
                    return meta;
                }
            }
            
            Debug.LogWarning("Character not found: " + id);
            return null;
        }

        public StageMetaData GetStageById(string id)
        {
            foreach(StageMetaData meta in stageMetas)
            {
                if(meta.id == id)
                {
                    return meta;
                }
            }

            Debug.LogWarning("Stage not found: " + id);
            return null;
        }

        /// <summary>
        /// idx must lie within stageMetas.
        /// </summary>
        public StageMetaData GetStageByIndex(int idx) {
            return stageMetas[idx];
        }

        /// <summary>
        /// Returns -1 when the stage is not in stageMetas.
        /// </summary>
        public int GetStageIndex(StageMetaData stage) {
            return Array.IndexOf(stageMetas, stage);
        }

        /// <summary>
        /// Keeps stageMetas order and drops hidden stages. It does not check unlocks.
        /// </summary>
        public List<StageMetaData> GetValidStages() {
            List<StageMetaData> stages = new List<StageMetaData>(stageMetas.Length);
            foreach (StageMetaData stageMeta in stageMetas) {
                if (!stageMeta.hide) stages.Add(stageMeta);
            }

            return stages;
        }
    }
}
