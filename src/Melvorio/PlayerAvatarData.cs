/*
 * Holds an inspector-filled table that pairs character id strings with sprites. A sprite is looked
 * up either by array position or by a linear search on the id.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "PlayerAvatarData", menuName = "ScriptableObjects/PlayerAvataData", order = 1)]
    public class PlayerAvatarData : ScriptableObject
    {
        [Serializable]
        private struct CharacterAvatar
        {
            public string characterId;
            public Sprite sprite;
        }

        [SerializeField]
        private CharacterAvatar[] avatars;

        /// <summary>
        /// The index goes straight into the array with no range check, so a value outside 0 to
        /// avatars.Length - 1 throws.
        /// </summary>
        public Sprite GetAvatarSprite(int player)
        {
            return avatars[player].sprite;
        }

        public Sprite GetAvatarSprite(string character)
        {
            // Stays null when no entry's id matches. If ids repeat, the first matching entry wins.
            Sprite ret = null;
            for (int i = 0; i < avatars.Length; ++i)
            {
                if (avatars[i].characterId == character)
                {
                    ret = avatars[i].sprite;
                    break;
                }
            }
            return ret;
        }
    }
}
