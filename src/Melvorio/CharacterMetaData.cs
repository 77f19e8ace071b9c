/*
 * Holds one character's select-screen, arcade and announcer data, and decides which parts of it
 * the player may pick. IsUnlocked locks a hidden character and otherwise needs any one of its
 * listed unlock ids. FillAvailableAppearances expands each unlocked skin into one entry per color
 * that passes its own per-color unlock.
 */
using UnityEngine;
using System.Collections.Generic;
using Melvorio.Unlocks;

namespace Melvorio {
    public class CharacterMetaData : ScriptableObject
    {
        public int achievementIndex;
        public string id;
        public string locName;
        public string showId;
        public bool isDLC;
        
        public string resCSSMiniPortrait;
        public string resPlayerSlotBackground;
        public string resCharacterSlotBackground;
        public string resVSBackground;

        public string resArcadePortrait;
        public string[] locArcadeDialogues;
        public string[] arcadeUnlocks;

        [HideInInspector]public int sort;
        [HideInInspector]public bool sortToEnd;
        [HideInInspector]public bool hide;

        public CharacterSkinMetaData[] skins;

        public string charNameAnnouncerId;
        public string charNameAnnouncerExclamationId;

        public string[] unlockedByUnlockIds;

        /// <summary>
        /// An empty unlockedByUnlockIds means always unlocked. Otherwise any single listed id is
        /// enough, checked against UnlocksSystem.Current.
        /// </summary>
        public bool IsUnlocked() {
            if (hide) {
                return false;
            }
            if (unlockedByUnlockIds.Length > 0) {
                for (int i = 0; i < unlockedByUnlockIds.Length; ++i) {
                    if (UnlocksSystem.Current.IsUnlocked(unlockedByUnlockIds[i])) {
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
        /// Returns the first skin with a matching id, or -1 if none matches.
        /// </summary>
        public int GetSkinIndex(string id) {
            for (int i = 0; i < skins.Length; ++i) {
                if (skins[i].id == id) {
                    return i;
                }
            }
            return -1;
        }

        [System.Serializable]
        public class CharacterSkinMetaData {
            public string id;
            public string[] locNames;
            public string[] resPortraits;
            public string[] resMediumPortraits;
            public string[] resMiniPortraits;
            public string unlockSkin;
            public string[] unlockedByUnlockIds;
        }


        /// <summary>
        /// One selectable pairing of a skin id and a color index into that skin's arrays.
        /// </summary>
        public struct AvailableAppearance{
            public string skin;
            public int color;
        }

        /// <summary>
        /// Unlike IsUnlocked, this uses the UnlocksSystem passed in. fill is cleared first, then
        /// filled in skins order with colors ascending.
        /// </summary>
        public void FillAvailableAppearances(List<AvailableAppearance> fill, UnlocksSystem unlocks) {
            fill.Clear();
            for (int m = 0; m < skins.Length; ++m) {
                CharacterSkinMetaData skin = skins[m];
                if (string.IsNullOrEmpty(skin.unlockSkin) || unlocks.IsUnlocked(skin.unlockSkin)) {
                    string curSkin = skin.id;
                    // Color c's unlock is the c-th entry of unlockedByUnlockIds. An empty entry,
                    // or a color past that array's end, is always available. Example: three
                    // locNames and ids { "", "u1" } with u1 locked give colors 0 and 2.
                    for (int c = 0; c < skin.locNames.Length; ++c) { // number of colors in the skin
                        if (c < skin.unlockedByUnlockIds.Length) {
                            string colorUnlock = skin.unlockedByUnlockIds[c];
                            if (!string.IsNullOrEmpty(colorUnlock) && !unlocks.IsUnlocked(colorUnlock)) {
                                continue;
                            }
                        }
                        fill.Add(new AvailableAppearance() { skin = curSkin, color = c });
                    }
                }
            }
        }
    }
}
