/*
 * Waits for a controller button press during a remap prompt. Each state update polls the first
 * real button held on the controller set by `Setup`. The callback fires with that button's name
 * whenever it changes to a non-empty value.
 */
using UnityEngine;
using System;

namespace Melvorio
{
    public class MenuRemapCatcher : MenuUpdatable
    {
        GameController currCtrl;
        string prevRealBtn;
        Action<string> onPress;

        public void Setup(GameController ctrl, Action<string> onPress)
        {
            this.currCtrl = ctrl;
            // A button already held here, such as the one that opened the window, is not a new press.
            this.prevRealBtn = ctrl.GetFirstRealButton();
            this.onPress = onPress;
        }

        public override void MenuStateUpdate(MenuSystem.UpdContext upd)
        {
            if (currCtrl != null)
            {
                var btn = currCtrl.GetFirstRealButton();
                // An empty value is stored without firing, so releasing and pressing the same
                // button again reports it a second time.
                if (btn != prevRealBtn)
                {
                    this.prevRealBtn = btn;
                    if (!string.IsNullOrEmpty(btn))
                    {
                        this.onPress?.Invoke(btn);
                    }
                }
            }
        }


    }
}
