/*
 * A state action that, when it happens, adds the chosen event to the input frame in slot 0 of the
 * agent's LastBuffer; it does nothing if the agent has no controls or that slot is null. The
 * editor shows a dropdown for the event.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio
{
    public class SAAddInputEventFromFrame : StateAction
    {
        public GIEV addEvent = GIEV.ActionFromFrame;
        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetControls(out var gac))
            {
                if (gac.LastBuffer[0] != null)
                {
                    gac.LastBuffer[0].AddEvent(addEvent);
                }
            }
        }
        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0, r =>
            {
                GUILayout.Label("Adds event to input frame");
                addEvent = (GIEV)ed.EnumPopup("Add Event", addEvent, GUILayout.MaxWidth(150));
            });
        }

        public override void WriteSerial(Writer w)
        {
            // Header ints are an id (8) and a serial version (0). ReadSerial skips both and then
            // reads the event, so these three ints must stay in this order.
            w.AddInt(8);
            w.AddInt(0);

            w.AddInt((int)addEvent);
        }

        public static SAAddInputEventFromFrame ReadSerial(Reader r)
        {
            r.GetNextInt(); //base id
            r.GetNextInt(); //serial version
            return new SAAddInputEventFromFrame() { addEvent = (GIEV)r.GetNextInt() };
        }
    }
}
