/*
 * Forwards cursor hover to a list of menu focusables. Hovering over gives each one focus, hovering
 * out takes focus away, and clicks do nothing. Null entries in the list are skipped.
 */
using UnityEngine;

namespace Melvorio
{
    public class CursorFocusable : MonoBehaviour, ICursorEvent
    {
        [SerializeField]
        private MenuFocusable[] _realFocus;

        public void CursorClick(MenuSystem.UpdContext ctx, CursorMovement cursor)
        {
        }

        public void OnHoverOut(CursorMovement cursor)
        {
            foreach (var i in _realFocus)
            {
                if (i != null)
                {
                    i.LostFocus();
                }
            }
        }

        public void OnHoverOver(CursorMovement cursor)
        {
            foreach (var i in _realFocus)
            {
                if (i != null)
                {
                    i.OnFocus();
                }
            }
        }
    }
}
