/*
 * Builds the character grid for the moves menu. MenuOpen creates one slot per valid character,
 * fills rows in list order up to rowConstraintCount each, and pins horizontal navigation at row
 * edges. Each slot gets this object on Initialize. PreviewCharacter shows a character's model,
 * background and localized name, and SelectCharacter stores the choice in the shared menu state
 * and switches to the moves screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Melvorio;

public class MovesCharacterSelect : MenuUpdatable
{
    [SerializeField] GameMetaData gameMetaData;
    [SerializeField] List<HorizontalLayoutGroup> rowsList;
    [SerializeField] MovesCharacterSlot movesCharacterSlot;
    [SerializeField] RenderVisualizer characterRenderVisualizer;
    [SerializeField] SetSlotPortrait characterBackground;
    [SerializeField] TextMeshProUGUI characterNameText;
    [SerializeField] int rowConstraintCount;

    MenuSharedState menuSharedState;
    MenuSystem menuSystem;

    public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
    {
        menuSystem = sys;
        menuSharedState = sharedState;
        
        var validCharacters = SetUpGame.GetValidCharacters(gameMetaData);
        var validCharactersLength = validCharacters.Count;
        for (int i = 0; i < validCharactersLength; i++)
        {
            var characterMetaData = validCharacters[i];
            var availableRow = GetAvailableRow();
            // GetAvailableRow gives null once every row holds rowConstraintCount children, so
            // rowsList must have room for all valid characters.
            var movesCharacterSlotInstance = Instantiate(movesCharacterSlot, availableRow.transform, false);
            movesCharacterSlotInstance.Initialize(characterMetaData, this);
            // Checking out borders of the rows
            if (i % rowConstraintCount == 0)
            {
                // A button whose forced left target is itself cannot move left out of its row.
                // With rowConstraintCount 4, indices 0 and 4 are left edges, and 3 and 7 are right
                // edges.
                var leftBorderCharacterSelectButton = movesCharacterSlotInstance.GetComponentInChildren<MenuButton>();
                leftBorderCharacterSelectButton.ForcedLeftMenuUpdatable = leftBorderCharacterSelectButton;
            }
            else if (i % rowConstraintCount == rowConstraintCount - 1)
            {
                var rightBorderCharacterSelectButton = movesCharacterSlotInstance.GetComponentInChildren<MenuButton>();
                rightBorderCharacterSelectButton.ForcedRightMenuUpdatable = rightBorderCharacterSelectButton;
            }

            // Check out absolute last
            if (i == validCharactersLength - 1)
            {
                // The last character can end a partly filled row, so its right navigation is
                // pinned as well. For example, with 6 characters and 4 per row, index 5 gets this
                // even though 5 % 4 is 1.
                var absoluteRightCharacter = movesCharacterSlotInstance.GetComponentInChildren<MenuButton>();
                absoluteRightCharacter.ForcedRightMenuUpdatable = absoluteRightCharacter;
            }
        }
    }

    /// <summary>
    /// A row counts as full once its transform has rowConstraintCount children. Rows are checked in
    /// list order.
    /// </summary>
    HorizontalLayoutGroup GetAvailableRow()
    {
        HorizontalLayoutGroup availableRow = null;
        foreach (var horizontalLayout in rowsList)
        {
            if (horizontalLayout.transform.childCount < rowConstraintCount)
            {
                availableRow = horizontalLayout;
                break;
            }
        }
        return availableRow;
    }

    public void PreviewCharacter(CharacterMetaData characterMetaData)
    {
        characterRenderVisualizer.ShowCharacter(characterMetaData, false);
        characterBackground.SetSprite(CharactersDataPreload.GetCharacterUIElement(characterMetaData.id).PlayerSlotBackground);
        characterNameText.text = Localization.GetText(characterMetaData.locName);
    }

    public void SelectCharacter(CharacterMetaData characterMetaData)
    {
        menuSharedState.MovesMenuChosenCharacter = characterMetaData;
        menuSystem.RequestSwitchScreen("moves");
    }
}
