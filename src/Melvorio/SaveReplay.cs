/*
 * Menu action that, when triggered, opens the save-replay popup through the menu system's
 * PopupAndFetch.
 */
using TMPro;
using UnityEngine;

namespace Melvorio
{

    public class SaveReplay : MenuAction
    {
        public override void Happen(MenuSystem.UpdContext upd)
        {
            upd.sys.PopupAndFetch<SaveReplayPopup>("savereplaypopup");
        }

    }


}
