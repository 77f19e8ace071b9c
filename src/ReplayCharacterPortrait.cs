/*
 * Sets up one replay-list portrait: the render visualizer shows the given character, and the slot
 * background takes that character's sprite from the preloaded UI data.
 */
using Melvorio;
using UnityEngine;

public class ReplayCharacterPortrait : MonoBehaviour
{
    [SerializeField] private RenderVisualizer characterRenderVisualizer;
    [SerializeField] private SetSlotPortrait characterBackgroundSlotPortrait;
    
    public void Initialize(CharacterMetaData characterMetaData) {
        characterRenderVisualizer.ShowCharacter(characterMetaData, false);
        characterBackgroundSlotPortrait.SetSprite(CharactersDataPreload.GetCharacterUIElement(characterMetaData.id).CharacterSlotBackground);
    }
}
