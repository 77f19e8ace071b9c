using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-character UI sprites (portraits and slot backgrounds), looked up by character ID; the
/// character counterpart of StagesUIMetaData.
/// </summary>
[CreateAssetMenu(fileName = "CharactersUIMetaData", menuName = "ScriptableObjects/CharactersUIMetaData", order = 1000)]
public class CharactersUIMetaData : ScriptableObject
{
    /// <summary>
    /// The entry with the ID, or null when no entry has it.
    /// </summary>
    public CharactersUIMetaData.CharacterUIElements GetCharacterUIElement(string id)
    {
        foreach (CharactersUIMetaData.CharacterUIElements characterUIElements in this.CharacterUIElementsList)
        {
            if (characterUIElements.ID == id)
            {
                return characterUIElements;
            }
        }
        return null;
    }

    public List<CharactersUIMetaData.CharacterUIElements> CharacterUIElementsList;

    [Serializable]
    public class CharacterUIElements
    {
        public string ID;

        public Sprite CharacterLarge;

        public Sprite CharacterMedium;

        public Sprite CharacterSmall;

        public Sprite CharacterSlotBackground;

        public Sprite PlayerSlotBackground;

        public Sprite VSBackground;
    }
}
