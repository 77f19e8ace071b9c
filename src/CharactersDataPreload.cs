/*
 * Looks up a character's UI elements by id through the scene's MenuSystem. If the system, its
 * preload or the metadata is missing, it returns a default-constructed entry instead.
 */
using Melvorio;
using UnityEngine;


public class CharactersDataPreload : MonoBehaviour
{
    public CharactersUIMetaData CharactersUIMetaData;

    public static CharactersUIMetaData.CharacterUIElements GetCharacterUIElement(string id)
    {
        MenuSystem sys = FindObjectOfType<MenuSystem>();
        if (sys != null && sys.CharactersDataPreload != null && sys.CharactersDataPreload.CharactersUIMetaData != null)
            return sys.CharactersDataPreload.CharactersUIMetaData.GetCharacterUIElement(id);
        return new CharactersUIMetaData.CharacterUIElements();
    }
}
