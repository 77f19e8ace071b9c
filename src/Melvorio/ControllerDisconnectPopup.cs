/*
 * Shows one popup saying a controller was lost, pauses a running game while it is shown, and
 * unpauses the game when the popup is removed. Display opens the popup through the menu system's
 * action queue. If an earlier display has not yet closed, Display instead stores the open in a
 * static queue. Either close path, MenuClose or DestroyPopup, lowers that count and starts the
 * oldest stored open. The static popupInitialized flag is set when Init runs. It blocks further
 * Display calls and is cleared by whichever close path runs first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class ControllerDisconnectPopup : MenuUpdatable
    {
        [SerializeField]
        private MenuTextContent _text;
        [SerializeField]
        private PerModeData[] _modeData;

        /// <summary>
        /// Deactivates every mode root, then activates each root whose mode matches. Only the
        /// chosen mode's visuals stay visible, and several entries with the same mode all show.
        /// </summary>
        private void Init(Mode mode)
        {
            foreach (var d in _modeData)
            {
                if (d.root != null)
                {
                    d.root.SetActive(false);
                }
            }
            foreach (var d in _modeData)
            {
                if (d.mode == mode && d.root != null)
                {
                    d.root.SetActive(true);
                }
            }

            // Set text
            _text._tmpText.text = Localization.menu_error_controller + ". " + Localization.controller_reconnect;

            // From here Display refuses new calls, and the close paths start lowering the level.
            popupInitialized = true;
        }

        /// <summary>
        /// DestroyPopup clears the flag before calling RequestBack. The early return below then
        /// stops the level from being lowered a second time when RequestBack closes the screen.
        /// </summary>
        public override void MenuClose()
        {
            Debug.Log("Closed popup from MenuClose");
            if (!popupInitialized)
            {
                return;
            }
            gDisplayLevel--;
            if (logQueue.Count > 0)
            {
                // Runs the oldest deferred DoDisplay, which raises the level again.
                logQueue.Dequeue()();
            }
            popupInitialized = false;
        }

        /// <summary>
        /// Counts displays that have started and not yet closed. While it is above zero, Display
        /// defers new opens.
        /// </summary>
        private static int gDisplayLevel = 0;
        /// <summary>
        /// Holds deferred DoDisplay calls. Each close runs one of them, oldest first.
        /// </summary>
        private static Queue<Action> logQueue = new Queue<Action>();
        public enum Mode
        {
            Inform,
            Warn,
            Error
        }
        [Serializable]
        private struct PerModeData
        {
            public Mode mode;
            public GameObject root;
        }
        public static bool popupInitialized = false;


        static void DoDisplay(MenuSystem sys)
        {
            // The controller popup is always shown in Error mode.
            Mode mode = ControllerDisconnectPopup.Mode.Error;

            gDisplayLevel++;

            // The screen is opened from the menu action queue. Init runs only after the popup
            // instance has been fetched, so popupInitialized stays false until then.
            sys.QueueAction(() =>
            {
                sys.PopupAndFetch<ControllerDisconnectPopup>("controllerdisconnectpopup")
                    .Then(popup => { popup.Init(mode); });
            });
        }

        public static void Display(MenuSystem sys)
        {
            // popupInitialized turns true only in Init. A second call made before the queued open
            // finishes is therefore still accepted, and because the level is above zero it is
            // deferred.
            if (!popupInitialized)
            {
                if (gDisplayLevel > 0)
                {
                    logQueue.Enqueue(() => { DoDisplay(sys); });
                }
                else
                {
                    DoDisplay(sys);
                }

                // Don't pause the game if it is game over screen
                if (sys.sharedState.runner.SpawnedGame != null &&
                    sys.CurrentScreen() != "resultscreen" &&
                    sys.CurrentScreen() != "arcadegameover" &&
                    sys.CurrentScreen() != "arcaderesultscreen")
                {
                    Debug.Log("Game is running, pause game");

                    // The menu system object is activated here and deactivated again in
                    // DestroyPopup when the game is unpaused.
                    sys.gameObject.SetActive(true);
                    sys.sharedState.runner.PauseGame();
                }
            }
            else
            {
                Debug.LogWarning("Popup already exists");
            }
        }

        /// <summary>
        /// Returns the level and queue to their previous state, closes the screen, and unpauses
        /// unless a result or game-over screen is showing.
        /// </summary>
        public static void DestroyPopup(MenuSystem sys)
        {
            if (popupInitialized)
            {
                gDisplayLevel--;
                if (logQueue.Count > 0)
                {
                    logQueue.Dequeue()();
                }

                // RequestBack closes the popup screen. The flag is cleared first so Display
                // can open a new one and MenuClose does not lower the level again.
                popupInitialized = false;
                sys.RequestBack();

                // Don't unpause the game if it is game over screen
                if (sys.sharedState.runner.SpawnedGame != null &&
                    sys.CurrentScreen() != "resultscreen" &&
                    sys.CurrentScreen() != "arcadegameover" &&
                    sys.CurrentScreen() != "arcaderesultscreen")
                {
                    // Uses the same screen checks as Display, so a pause made there is matched by
                    // this unpause.
                    Debug.Log("Game is running, unpause game");

                    sys.gameObject.SetActive(false);
                    sys.sharedState.runner.UnpauseGame();
                }
            }
            else
            {
                Debug.LogWarning("Tried to close popup that didn't exist");
            }
        }
    }
}
