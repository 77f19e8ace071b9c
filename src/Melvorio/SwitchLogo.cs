/*
 * Menu action that makes the linked LogoParade skip to its next logo.
 */
using UnityEngine;

namespace Melvorio
{
    public class SwitchLogo : MenuAction
    {
        public LogoParade logoParade;

        public override void Happen(MenuSystem.UpdContext upd)
        {
            logoParade.UpdateLogo();
        }
    }
}
