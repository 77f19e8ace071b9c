/*
 * Drives one tile of the character grid. Apply binds character data, sets the portrait and
 * background, and in arcade mode loads the stored arcade record for that character to show a medal
 * tag. Hovering previews the character on the relevant player slot and fills in SetUpGame's medal
 * and best time widgets. Leaving the tile hides the preview and restarts a timer on the cursor.
 * Clicking with a held player token selects this character, or a random one for the "__random"
 * tile, and then releases the token.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Melvorio
{
    public class CharacterSlotData : MonoBehaviour, ICursorEvent
    {
        private const string DEFAULT_TIME_TEXT = "--:--";
        [SerializeField]
        private RenderVisualizer characterRenderVisualizer;
        [SerializeField]
        private SetSlotPortrait backgroundSlotPortrait;
        [SerializeField]
        private Image highlight;

        [SerializeField]
        private Image arcadeMedalTag;

        [SerializeField]
        private ButtonSFXTrigger _onHoverSound;

        public CharacterMetaData slotcmd {get; private set;}

        /// <summary>
        /// Tracks every cursor over this tile so the highlight stays on until the last one leaves;
        /// a cursor is added only once.
        /// </summary>
        List<CursorMovement> hoveringCursors = new List<CursorMovement>();

        private SetUpGame setUpGame;
        private ArcadeRecords.Record arcadeRecord;
        /// <summary>
        /// Stays false unless Apply ran in arcade mode and a record was found, so the hover code
        /// then shows the default time.
        /// </summary>
        private bool hasArcadeRecord = false;

        public void Apply(CharacterMetaData chmd, SetUpGame gameSetUp = null) 
        {
            setUpGame = gameSetUp;
            slotcmd = chmd;
            characterRenderVisualizer.ShowCharacter(chmd, false);
            backgroundSlotPortrait.SetSprite(CharactersDataPreload.GetCharacterUIElement(chmd.id).CharacterSlotBackground);

            // The check runs only when a SetUpGame was passed and the screen is in arcade mode,
            // and it skips SetUpGame's random character, which has no record.
            if (setUpGame && setUpGame.sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.ArcadeBattle && slotcmd != setUpGame.randomChar)
            {
                hasArcadeRecord = ArcadeRecords.Instance.TryGetRecord(chmd.achievementIndex, out arcadeRecord);
                SetupArcadeMedalTag();
            }
        }

        private void SetupArcadeMedalTag()
        {
            if (setUpGame)
            {
                if (hasArcadeRecord)
                {
                    // The tag sprite depends only on the best difficulty; the medal shown on hover
                    // also uses the continue count.
                    arcadeMedalTag.sprite = setUpGame.GetMedalTagSprite(arcadeRecord.difficulty);
                    arcadeMedalTag.gameObject.SetActive(true);
                }
                else
                {
                    arcadeMedalTag.gameObject.SetActive(false);
                }
            }
        }

        public void OnHoverOver(CursorMovement cursor)
        {
            _onHoverSound.PlaySound();
            // A token held by the cursor takes priority, so the preview goes to the token's slot
            // rather than the cursor's active slot.
            PlayerSlotContainer container = cursor.ActiveSlot;
            if (cursor.currentPlayerToken != null)
            {
                container = cursor.currentPlayerToken.playerSlot;
            }

            container.PreviewCharacter(slotcmd);

            if (!hoveringCursors.Contains(cursor))
            {
                hoveringCursors.Add(cursor);
                highlight.gameObject.SetActive(true);
            }
            // Cancels the pending timer that OnHoverOut starts on the cursor, so moving straight
            // from one tile to the next does not fire it.
            cursor.CancelInvoke("OnStopShowingCharacterSlotBackgroundTimerFinished");

            // Once the container has a character selected, the medal and best time widgets are
            // left as they are.
            if (setUpGame && !container.characterIsSelected)
            {
                if (hasArcadeRecord)
                {
                    setUpGame.arcadeSelectedCharacterMedal.sprite = setUpGame.ArcadeDifficultySettings.GetMedalSprite(arcadeRecord.difficulty, arcadeRecord.continues);
                    setUpGame.arcadeSelectedCharacterMedal.SetNativeSize();
                    setUpGame.arcadeSelectedCharacterMedal.gameObject.SetActive(true);
                    setUpGame.arcadeSelectedCharacterBestTimeText.text = TextUtility.ReplaceStringParameterValues(Localization.GetText("menu_arcade_best_time"),
                        TextUtility.FormatTimer(arcadeRecord.seconds, false));
                    setUpGame.arcadeSelectedCharacterBestTimeLabel.SetActive(true);
                }
                else
                {
                    setUpGame.arcadeSelectedCharacterMedal.gameObject.SetActive(false);
                    // Without a record the best time label still shows, filled with the "--:--"
                    // placeholder.
                    setUpGame.arcadeSelectedCharacterBestTimeText.text = TextUtility.ReplaceStringParameterValues(Localization.GetText("menu_arcade_best_time"), DEFAULT_TIME_TEXT);
                    setUpGame.arcadeSelectedCharacterBestTimeLabel.SetActive(true);
                }
            }
        }

        public void OnHoverOut(CursorMovement cursor)
        {
            PlayerSlotContainer container = cursor.ActiveSlot;
            if (cursor.currentPlayerToken != null)
            {
                container = cursor.currentPlayerToken.playerSlot;
            }

            // The preview is hidden on the same container choice that OnHoverOver used.
            container.HidePreview(slotcmd);

            if (hoveringCursors.Contains(cursor))
            {
                hoveringCursors.Remove(cursor);
            }
            if (hoveringCursors.Count <= 0)
            {
                highlight.gameObject.SetActive(false);
            }
            cursor.CancelInvoke("OnStopShowingCharacterSlotBackgroundTimerFinished");
            // Restarts the cursor's timer with its configured delay, so the timer fires only if no
            // other tile is hovered before then.
            cursor.Invoke("OnStopShowingCharacterSlotBackgroundTimerFinished", cursor.stopShowingCharacterSlotBackgroundTime);

            if (setUpGame && !container.characterIsSelected)
            {
                setUpGame.arcadeSelectedCharacterMedal.gameObject.SetActive(false);
                setUpGame.arcadeSelectedCharacterBestTimeLabel.SetActive(false);
            }
        }

        public void CursorClick(MenuSystem.UpdContext ctx, CursorMovement cursor)
        {
            // A click does nothing unless the cursor is holding a player token.
            if (cursor.currentPlayerToken != null)
            {
                if (slotcmd.id == "__random")
                {
                    cursor.currentPlayerToken.playerSlot.SelectRandomCharacter();
                    // After a random pick, the token is moved onto the tile that was actually
                    // chosen, not left on the random tile.
                    cursor.currentPlayerToken.transform.position = cursor.currentPlayerToken.playerSlot.selectedCharSlot.transform.position;
                }
                else
                {
                    cursor.currentPlayerToken.playerSlot.SelectCharacter(slotcmd);
                }

                // Slot handling is popped before the token is released, so the cursor goes back to
                // its earlier handling with empty hands.
                cursor.PopSlotHandling();
                cursor.ReleasePlayerToken();
            }
        }
    }
}
