/*
 * Lets a cursor click hand a CPU player slot to the clicking cursor so it can pick that CPU's
 * character again.
 */
using UnityEngine;

namespace Melvorio
{
    public class ChangeCPUChar : MonoBehaviour, ICursorEvent
    {
        [SerializeField]
        private PlayerSlotContainer _slot;

        public void CursorClick(MenuSystem.UpdContext ctx, CursorMovement clicker)
        {
            if (_slot.state == PlayerSlotContainer.State.CPUSlot)
            {
                // The current character is cleared with null before control passes to the cursor.
                _slot.SelectCharacter(null);
                // With a null clicker the slot is still cleared, but no cursor takes it over.
                if (clicker != null)
                    {clicker.PushCPUHandling(_slot);}
            }
            else
            {
                Debug.LogWarning("Can't change cpu char for non-cpu slot");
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
