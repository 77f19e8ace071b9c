/*
 * Opens the popup registered as "warningpopup" via PopupAndFetch and, once the WarningPopup
 * instance is fetched, passes it the lobby through Init.
 */
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class WarningPopup : MenuUpdatable
    {
        [SerializeField]
        TMP_Text TitleText;

        [SerializeField]
        TMP_Text DescriptionText;

        [SerializeField]
        TMP_Text CancelText;

        [SerializeField]
        TMP_Text ConfirmText;

        void Init(OnlineLobby lobby)
        {
        }

        public static void Show(MenuSystem sys, OnlineLobby lobby)
        {
            sys.PopupAndFetch<WarningPopup>("warningpopup").Then(wp => wp.Init(lobby));
        }
    }
}
