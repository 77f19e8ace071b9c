/*
 * Base component for focusable menu elements: subclasses override the focus hooks, and
 * MenuVisUpdate runs every frame from Update.
 */
using UnityEngine;

namespace Melvorio
{
    public class MenuFocusable : MonoBehaviour
    {
        public virtual void OnFocus()
        {
        }

        public virtual void LostFocus()
        {
        }

        public virtual void MenuVisUpdate()
        {
        }

        void Update()
        {
            MenuVisUpdate();
        }
    }
}
