/*
 * Console achievement backend asset: a serialized table pairs each game achievement id with an
 * integer console id. UpdateAchievements walks the table against the status dictionary and logs an
 * error for every mapped id the dictionary lacks. StartupAchievements and ClearAchievements do
 * nothing.
 */
using System;
using System.Collections.Generic;
using FileSystem;
using UnityEngine;

namespace Melvorio
{
    public class AchievementDataConsoles : ScriptableObject, IAchievementPlatform
    {
        [SerializeField]
        private AchievementDataConsoles.IdMap[] achievementIdMappings;

        public void StartupAchievements()
        {
        }

        public void ClearAchievements()
        {
        }

        public void UpdateAchievements(Dictionary<string, bool> achieved)
        {
            bool flag = true;
            for (int i = 0; i < this.achievementIdMappings.Length; i++)
            {
                AchievementDataConsoles.IdMap idMap = this.achievementIdMappings[i];
                if (achieved.ContainsKey(idMap.achievementId))
                {
                    if (!achieved[idMap.achievementId])
                    {
                        flag = false;
                    }
                }
                else
                {
                    // A missing id is only logged, and the loop moves on to the next mapping.
                    Debug.LogError("achievement not found: " + idMap.achievementId);
                }
            }
        }

        [Serializable]
        public struct IdMap
        {
            public string achievementId;

            public int achievementConsoles;
        }
    }
}
