/*
 * Editor-set move lists per character. Each move names its input, an image path and localization
 * keys, plus a flag and alternative localization text for each of three platforms. The only lookup
 * is by character id.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    [CreateAssetMenuAttribute(fileName = "MovesMetaData", menuName = "ScriptableObjects/MovesMetaData", order = 1000)]
    public class MovesMetaData : ScriptableObject
    {
        /// <summary>
        /// Values run from 0 for LightNeutral to 16 for SpecialDown in declaration order. Unity
        /// stores serialized enums as numbers, so reordering these changes the meaning of existing
        /// data.
        /// </summary>
        public enum MoveInput
        {
            LightNeutral = 0,
            LightUp,
            LightDown,
            LightNeutralAir,
            LightUpAir,
            LightDownAir,
            LightRunning,
            StrongNeutral,
            StrongUp,
            StrongDown,
            StrongNeutralAir,
            StrongUpAir,
            StrongDownAir,
            StrongRunning,
            SpecialNeutral,
            SpecialUp,
            SpecialDown
        };

        [System.Serializable]
        public class MoveMetaData
        {
            public MoveInput Input;
            public string ImagePath;
            public string LocalizationName;
            public string LocalizationDescription;

            public bool nsAlternative;
            [Localization]
            public string nsLocalizationText;

            public bool psAlternative;
            [Localization]
            public string psLocalizationText;

            public bool xboxAlternative;
            [Localization]
            public string xboxLocalizationText;
        }

        [System.Serializable]
        public class CharacterMovesData
        {
            public string CharacterId;
            public MoveMetaData[] MovesList;
        }

        public CharacterMovesData[] CharacterMovesDataList;

        /// <summary>
        /// Scans the whole list and returns the last entry whose CharacterId equals id, or null
        /// when none does. A null id never matches.
        /// </summary>
        public CharacterMovesData GetCharacterMovesDataWithId(string id)
        {
            CharacterMovesData movesData = null;
            foreach (CharacterMovesData charMovesData in CharacterMovesDataList)
            {
                if (charMovesData.CharacterId.Equals(id))
                {
                    movesData = charMovesData;
                }
            }
            return movesData;
        }
    }
}
