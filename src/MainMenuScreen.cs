/*
 * Sets up the main menu when it opens. It requests menu preload data and leaves the PC options
 * button and the quit button visible, with the other options button hidden. It also wires the exit
 * action to a confirmation popup whose confirm callback quits the application.
 */
using System;
using UnityEngine;

using Melvorio;

public class MainMenuScreen : MenuUpdatable
{
    [SerializeField] GameObject _optionsButton;
    [SerializeField] GameObject _optionsButtonPC;
    [SerializeField] GameObject _quitButton;
    [SerializeField] MenuActionFunc _exitAction;
    MenuSystem menuSys;

    public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
    {
        menuSys = sys;

        menuSys.GetMenuDataPreload(null);
        _optionsButton.SetActive(true);
        _optionsButtonPC.SetActive(false);
        _quitButton.SetActive(false);
        _exitAction.Func = (_) => { OnQuit(); };
        _optionsButton.SetActive(false);
        _optionsButtonPC.SetActive(true);
        _quitButton.SetActive(true);

        sys.CheckMenuBackground();

    }

    void OnQuit()
    {
        // Then runs once the popup has been fetched, so the popup's initialization waits for that.
        menuSys.PopupAndFetch<ConfirmationPopUp>("confirmationpopup").Then(popup =>
        {
            popup.Initialize(Localization.menu_quit, Localization.menu_popup_quit, Localization.menu_cancel, Localization.menu_confirm, _ => { QuitGame(); });
        });
    }

    void QuitGame()
    {
        Application.Quit();
    }
}
