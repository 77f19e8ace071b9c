/*
 * Acts as one character slot in the moves menu: focusing it asks MovesCharacterSelect to preview
 * the character, and pressing it selects that character. Initialize must run first, since both
 * callbacks use the stored metadata and selector.
 */
using UnityEngine;
using Melvorio;

public class MovesCharacterSlot : MenuFocusable
{
	[SerializeField]
	private MenuActionFunc onPressed;

    [SerializeField]
    private RenderVisualizer characterRenderVisualizer;

    [SerializeField]
    private SetSlotPortrait characterBackground;

    private MovesCharacterSelect movesCharacterSelect;
    private CharacterMetaData characterMetaData;

    public void Initialize(CharacterMetaData characterMetaData, MovesCharacterSelect movesCharacterSelect)
    {
        this.characterMetaData = characterMetaData;
        this.movesCharacterSelect = movesCharacterSelect;

        onPressed.Func = SelectCharacter;

        // Setup character portrait.
        characterRenderVisualizer.ShowCharacter(characterMetaData, false);

        // Setup character background.
        CharactersUIMetaData.CharacterUIElements characterUIElement = CharactersDataPreload.GetCharacterUIElement(characterMetaData.id);
        // The background sprite comes from preloaded UI data looked up by the character's id.
        characterBackground.SetSprite(characterUIElement.CharacterSlotBackground);
    }

    public override void OnFocus()
    {
        movesCharacterSelect.PreviewCharacter(characterMetaData);
    }

    private void SelectCharacter(object o)
    {
        movesCharacterSelect.SelectCharacter(characterMetaData);
    }
}
