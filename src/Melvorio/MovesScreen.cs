/*
 * Fills the moves screen for the character chosen in shared state. It looks up that character's
 * move list and sets the title to the base label plus the localized character name. It then spawns
 * one MoveButton per move under movesParent, after removing the buttons from the previous open.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Melvorio
{
    
    public class MovesScreen : MenuUpdatable
    {
        [SerializeField] GameMetaData gameMetaData = null;
        [SerializeField] MovesMetaData movesMetaData = null;
        [SerializeField] Transform movesParent = null;
        [SerializeField] MoveButton moveButton = null;
        [SerializeField] TextMeshProUGUI characterNameText = null;

        /// <summary>
        /// Null until the first open; keeping it stops later opens from stacking names, giving
        /// "Moves - B" rather than "Moves - A - B".
        /// </summary>
        string baseCharacterNameText = null;
        readonly List<MoveButton> spawnedMoveButtons = new List<MoveButton>();

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            InitializeMoveButtons(sharedState);
        }

        void InitializeMoveButtons(MenuSharedState sharedState)
        {
            CharacterMetaData chosenChar = sharedState.MovesMenuChosenCharacter;
            // Looked up by the chosen character's id; the loop below reads this entry's MovesList.
            MovesMetaData.CharacterMovesData charData = movesMetaData.GetCharacterMovesDataWithId(chosenChar.id);

            // Appends to the original label captured on the first open.
            if (baseCharacterNameText == null)
                baseCharacterNameText = characterNameText.text;
            characterNameText.text = baseCharacterNameText + " - " + Melvorio.Localization.GetText(chosenChar.locName);
            
            // Buttons from a previous open are removed before new ones are added.
            foreach (var oldButton in spawnedMoveButtons)
            {
                if (oldButton != null)
                    Destroy(oldButton.gameObject);
            }
            spawnedMoveButtons.Clear();
            // Buttons are created in the move list's order.
            foreach (var move in charData.MovesList)
            {
                MoveButton button = Instantiate(moveButton, movesParent, false);
                button.Initialize(move);
                spawnedMoveButtons.Add(button);
            }
        }
    }
}
