/*
 * Shows the PC save warning text and moves to nextScreenId when the player presses the bound
 * action or after timeBeforeSwitchScreen seconds. A coroutine started in MenuOpen handles the
 * timed switch.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class SaveWarning : MenuUpdatable
    {
        public float timeBeforeSwitchScreen;
        public string nextScreenId;
        MenuSystem menu;
        [SerializeField]
        TMP_Text subtitle;

        [SerializeField]
        MenuActionFunc _onpress;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            // Stored for both Next and the ChangeScreen coroutine.
            menu = sys;

            StartCoroutine(ChangeScreen());
            subtitle.text = Localization.save_warning_pc;
            _onpress.Func = (_) => Next(_);
        }

        void Next(object s)
        {
            menu.RequestSwitchScreen(nextScreenId);
        }

        IEnumerator ChangeScreen()
        {
            yield return new WaitForSeconds(timeBeforeSwitchScreen);

            menu.RequestSwitchScreen(nextScreenId);
        }
    }
}
