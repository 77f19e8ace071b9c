/*
 * Pause menu with a main panel and a confirmation pop-up, driven by a GameRunner through the
 * GamePause overrides. Prepare caches the menu system and runner, hides both panels and wires the
 * button callbacks. It chooses the focus indices, the quit label and whether the quit button
 * exists according to whether the game is online. The quit buttons switch to the pop-up and point
 * its confirm action at Quit or QuitToMenu, while cancel refocuses the button that opened the
 * pop-up. UpdatePause feeds menu input each frame and hides the menu once a pending close sees Yes
 * and No both released.
 */
using UnityEngine;
using TMPro;

namespace Melvorio
{
    public class PauseMenu : GamePause
    {
        /// <summary>
        /// Static focus indices that ClickedCancel restores. Because they are static, values
        /// written by any Prepare call are shared by every PauseMenu.
        /// </summary>
        static int quitToCharIdx    = 1;
        static int quitToMainIdx    = 2;
        static int cancelIdx        = 4;

        private MenuInput input     = MenuSystem.MainInput;

        [Header("General")]
        [SerializeField] private GameObject     _menuRoot;
        [SerializeField] private MenuInputFlow  _inputFlow;

        /// <summary>
        /// Null whenever menuSys is null.
        /// </summary>
        MenuSharedState MenuShared => menuSys?.sharedState;

        private MenuSystem  menuSys;
        private GameRunner  currentRunner;
        private int         prevBtnIdx;

        [Header("Pause Menu")]
        [SerializeField] private GameObject         _mainRoot;
        [SerializeField] private MenuActionFunc     _onClose;
        [SerializeField] private MenuActionFunc     _onQuit;
        [SerializeField] private MenuActionFunc     _onQuitToMenu;
        [SerializeField] private TMP_Text           _quitMenuText;

        private bool    menuClosed;
        /// <summary>
        /// Set by a Close click or a No press and cleared once both Yes and No are up. While it is
        /// set, quit clicks are ignored and BlockPauseButton returns true.
        /// </summary>
        private bool    wantCloseMenu;

        [Header("Confirmation PopUp")]
        [SerializeField] private GameObject         _confirmationRoot;
        [SerializeField] private MenuActionFunc     _onCancel;
        [SerializeField] private MenuActionFunc     _onConfirm;

        public override bool BlockPauseButton()
        {
            return wantCloseMenu;
        }

        public override bool Closed()
        {
            return menuClosed;
        }

        public override void Prepare(GameRunner gr)
        {
            menuSys         = MenuSystem.CurrentSystem;
            currentRunner   = gr;

            if (_menuRoot == null)
            {
                _menuRoot = gameObject;
            }

            _menuRoot.SetActive(false);
            _confirmationRoot.SetActive(false);

            if (_onClose != null)
            {
                _onClose .Func = args => ClickedClose();
            }

            if (_onQuitToMenu != null)
            {
                _onQuitToMenu.Func = args => ClickedQuitToMenu();
            }

            if (_onCancel != null)
            {
                _onCancel.Func = args => ClickedCancel();
            }

            // The online layout hides the quit button, so the later buttons move up one index. The
            // quit-to-menu button then runs ClickedQuit, replacing the handler bound above.
            if (currentRunner.IsOnline)
            {
                quitToMainIdx = 1;
                cancelIdx    = 3;

                // Quick matches label the quit target with the main menu header; other online
                // games use the lobby list header.
                if (currentRunner.IsOnlineQuickMatch || menuSys.sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.QuickMatch)
                {
                    _quitMenuText.SetText(Localization.menu_header_main, wordWrap: true);
                }
                else
                {
                    _quitMenuText.SetText(Localization.online_lobbies_list_header, wordWrap: true);
                }

                _onQuit.gameObject.SetActive(false);

                if (_onQuitToMenu != null)
                {
                    _onQuitToMenu.Func = _ => ClickedQuit();
                }
            }
            else
            {
                quitToMainIdx = 2;
                cancelIdx = 4;

                _onQuit.gameObject.SetActive(true);

                if (_onQuit != null)
                {
                    _onQuit.Func = _ => ClickedQuit();
                }
            }
        }

        private void ClickedClose()
        {
            wantCloseMenu = true;
        }

        private void ClickedQuit()
        {
            // Ignored while a close is pending, so the pop-up cannot open after a Close click or
            // No press has started closing.
            if (!wantCloseMenu)
            {
                if (currentRunner != null)
                {
                    prevBtnIdx = quitToCharIdx;
                    
                    _mainRoot.SetActive(false);
                    _confirmationRoot.SetActive(true);

                    // The single confirm button is rebound each time the pop-up opens, so it runs
                    // whichever action opened it.
                    _onConfirm.Func = _ => Quit();

                    _inputFlow.EnsureSelection();
                }
                else
                {
                    Debug.LogWarning("No runner for quitting game");
                }
            }
        }
        private void Quit()
        {
            // Arcade battles end toward the arcade flow and reset the arcade menu state. Other
            // games clear the menu, then end to the main menu for quick matches or with Cancel
            // otherwise.
            if (MenuShared.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.ArcadeBattle) {

                menuSys.ClearMenu();

                currentRunner.EndGame(GameRunner.EndMode.ToArcade, GameRunner.ErrorMode.None);

                MenuShared.menuBG.SetActive(true);
                MenuShared.resultsrunner.HideResults();
                MenuShared.runner.ClearRunner();
                MenuShared.ClearData("arcadedata");

            } else {
                if (menuSys != null)
                {
                    menuSys.ClearMenu();
                }

                if (currentRunner.IsOnlineQuickMatch || menuSys.sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.QuickMatch)
                {
                    currentRunner.EndGame(GameRunner.EndMode.ToMainMenu, GameRunner.ErrorMode.None);
                }
                else
                {
                    currentRunner.EndGame(GameRunner.EndMode.Cancel, GameRunner.ErrorMode.None);
                }
            }
        }

        private void ClickedQuitToMenu()
        {
            if (!wantCloseMenu)
            {
                if (currentRunner != null)
                {
                    prevBtnIdx = quitToMainIdx;
                    
                    _mainRoot.SetActive(false);
                    _confirmationRoot.SetActive(true);

                    _onConfirm.Func = _ => QuitToMenu();

                    _inputFlow.EnsureSelection();
                }
                else
                {
                    Debug.LogWarning("No runner for quitting game");
                }
            }
        }

        private void QuitToMenu()
        {
            if (menuSys != null)
            {
                menuSys.ClearMenu();
            }

            currentRunner.EndGame(GameRunner.EndMode.ToMainMenu, GameRunner.ErrorMode.None);

            // If played online, return to the lobby page
            if (currentRunner.IsOnline)
            {
                OnlineLobbyContent.Show(menuSys);
            }
        }

        private void ClickedCancel()
        {
            // Returns focus to the button that opened the pop-up, recorded in prevBtnIdx.
            _inputFlow.SetFocus(prevBtnIdx);
            _mainRoot.SetActive(true);
            _confirmationRoot.SetActive(false);
        }

        public override void ClosePause(GameRunner gr)
        {
            menuClosed = true;
            _menuRoot.SetActive(false);
        }

        public override void OpenPause(GameRunner gr)
        {
            // Clears any close left pending from the last session, so the menu does not shut as
            // soon as it opens.
            wantCloseMenu = false;
            _menuRoot.SetActive(true);
            _mainRoot.SetActive(true);
            _confirmationRoot.SetActive(false);

            menuClosed = false;

            _inputFlow.SetFocus(0);

            // Runs on every open, after the panels are shown and focus is reset.
            UnloadAssets.UnloadUnusedAssetsAndTriggerGarbageCollection();
        }

        public override void UpdatePause(GameRunner gr)
        {
            // Update input
            if (input.Update(out MenuInputEvent ev, 1f / 60f))
            {
                // Exceptions from the input flow are logged rather than rethrown, and finally
                // hands the event back through RecycleEvent even then.
                try
                {
                    // Input is advanced with a fixed 1/60 step regardless of the real frame time.
                    _inputFlow.ConsumeInput(new MenuSystem.UpdContext(menuSys, MenuShared), ev);
                }
                catch (System.Exception ex)
                {
                    Debug.LogException(ex);
                }
                finally
                {
                    input.RecycleEvent(ev);
                }
            }

            _inputFlow.MenuStateUpdate(new MenuSystem.UpdContext(menuSys, MenuShared));

            if (input.IsButtonPress(MenuAction.ActionButton.No))
            {
                wantCloseMenu = true;
            }

            if (wantCloseMenu)
            {
                // Tiny bit leniently, check both yes or no.
                if (!input.IsButtonDown(MenuAction.ActionButton.Yes) &&
                    !input.IsButtonDown(MenuAction.ActionButton.No))
                {
                    // This is the only place UpdatePause hides the menu, and only after both
                    // buttons are released.
                    wantCloseMenu = false;
                    menuClosed = true;
                    _menuRoot.SetActive(false);
                }
                return;
            }
        }
    }
}
