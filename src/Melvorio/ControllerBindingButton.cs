/*
 * Opens the controller bindings window for a player slot when that slot's own cursor clicks it.
 * While the window is open, it pushes an optional input flow onto the cursor.
 */
using UnityEngine;


namespace Melvorio
{
    public class ControllerBindingButton : MonoBehaviour, ICursorEvent
    {

        [SerializeField]
        private SetBindingEditObjects bindingsWindow;
        [SerializeField]
        private MenuInputFlow inputFlow;

        public void CursorClick(MenuSystem.UpdContext ctx, CursorMovement cursor)
        {
            
            // Cursors of other players are ignored, so nobody can edit another player's bindings.
            if (cursor.playerNumber != bindingsWindow.Slot.playerSlotIndex)
            {
                return;
            }

            // Clicks while the window is already open are ignored, so the override is not pushed
            // twice.
            if (!bindingsWindow.Opened)
            {
                if (inputFlow != null)
                {
                    cursor.PushInputOverride(inputFlow);
                }

                // The callback given to Show pops the same input flow that was pushed above.
                bindingsWindow.Show(() => {
                    cursor.PopInputOverride(inputFlow);
                });
            }
        }

        public void OnHoverOut(CursorMovement cursor)
        {
        }

        public void OnHoverOver(CursorMovement cursor)
        {
        }
    }
}
