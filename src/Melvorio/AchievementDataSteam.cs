/*
 * Steam achievement backend asset: a serialized table pairs each game achievement id with a Steam
 * API name. UpdateAchievements calls SteamUserStats.SetAchievement for each mapped id whose status
 * is true. ClearAchievements clears every mapped Steam achievement.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Melvorio
{
    public class AchievementDataSteam : ScriptableObject, IAchievementPlatform
    {
        [SerializeField]
        private AchievementDataSteam.IdMap[] achievementIdMappings;

        public void StartupAchievements()
        {
        }

        public void ClearAchievements()
        {
            for (int i = 0; i < this.achievementIdMappings.Length; i++)
            {
                SteamUserStats.ClearAchievement(this.achievementIdMappings[i].achievementSteam);
            }
        }

        public void UpdateAchievements(Dictionary<string, bool> achieved)
        {
            // Nothing is sent while Steam is not initialized, so a true status reaches Steam only
            // through a later call made once it is up.
            if (!SteamManager.Initialized)
            {
                return;
            }
            for (int i = 0; i < this.achievementIdMappings.Length; i++)
            {
                AchievementDataSteam.IdMap idMap = this.achievementIdMappings[i];
                // Achievements are only set here; a false or absent status leaves the Steam side
                // as it is.
                if (achieved.ContainsKey(idMap.achievementId) && achieved[idMap.achievementId])
                {
                    SteamUserStats.SetAchievement(idMap.achievementSteam);
                }
            }
        }

        [Serializable]
        public struct IdMap
        {
            public string achievementId;

            public string achievementSteam;
        }
    }
}
