using TMPro;
using UnityEngine;

namespace Melvorio
{
    
    /// <summary>
    /// Move list for the character chosen in shared state.
    /// </summary>
    public class MovesScreen : MenuUpdatable
    {
        [SerializeField] GameMetaData gameMetaData = null;
        [SerializeField] MovesMetaData movesMetaData = null;
        [SerializeField] Transform movesParent = null;
        [SerializeField] MoveButton moveButton = null;
        [SerializeField] TextMeshProUGUI characterNameText = null;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            InitializeMoveButtons(sharedState);
        }

        void InitializeMoveButtons(MenuSharedState sharedState)
        {
            CharacterMetaData chosenChar = sharedState.MovesMenuChosenCharacter;
            MovesMetaData.CharacterMovesData charData = movesMetaData.GetCharacterMovesDataWithId(chosenChar.id);

            // Appends to the existing label, so reopening without a reset repeats the name.
            characterNameText.text += " - " + Melvorio.Localization.GetText(chosenChar.locName);
            
            // New buttons are added on each open without clearing the old ones.
            foreach (var move in charData.MovesList)
            {
                MoveButton button = Instantiate(moveButton, movesParent, false);
                button.Initialize(move);
            }
        }
    }
}
