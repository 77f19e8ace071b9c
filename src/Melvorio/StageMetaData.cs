/*
 * Describes one stage: display and portrait resources, default music, blast-zone and camera
 * distances in four directions, sort and visibility flags, skins, and the announcer id for its
 * name. IsUnlocked follows the same rule as CharacterMetaData: a hidden stage is locked, an empty
 * unlock list means unlocked, and otherwise any one listed unlock id is enough.
 */
using UnityEngine;

namespace Melvorio
{
    public class StageMetaData : ScriptableObject
    {
        public string id;
        public string locName;
        public string showId;

        public string musicIdDefault;

        public string resPortrait;
        public string resMediumPortrait;
        public string resMiniPortrait;
        public string resPortraitGray;

        public float blastzoneDistUp;
        public float blastzoneDistDown;
        public float blastzoneDistLeft;
        public float blastzoneDistRight;

        public float cameraDistUp;
        public float cameraDistDown;
        public float cameraDistLeft;
        public float cameraDistRight;
        public float cameraMinDist;

        [HideInInspector]public int sort;
        [HideInInspector]public bool sortToEnd;
        [HideInInspector]public bool hide;

        public string[] unlockedByUnlockIds;

        public StageSkinMetaData[] skins;
        public string stageNameAnnouncerId;

        /// <summary>
        /// Checked against UnlocksSystem.Current. Example: ids { "a", "b" } with only "b" unlocked
        /// returns true.
        /// </summary>
        public bool IsUnlocked() {
            if (hide) {
                return false;
            }
            if (unlockedByUnlockIds.Length > 0) {
                for (int i = 0; i < unlockedByUnlockIds.Length; ++i) {
                    if (Unlocks.UnlocksSystem.Current.IsUnlocked(unlockedByUnlockIds[i])) {
                        return true;
                    }
                }
                return false;
            }
            else {
                return true;
            }
        }
        
        /// <summary>
        /// A stage skin carries its own default music id, separate from the stage's.
        /// </summary>
        [System.Serializable]
        public class StageSkinMetaData
        {
            public string id;
            public string locName;
            public string musicIdDefault;

            public string resPortrait;
            public string resMiniPortrait;
        }
    }
}
