/*
 * Asks the agent's movement component to find a floor within seekRange and parent the agent to it,
 * and does nothing if the agent has no movement component; the action serializes as a type tag, a
 * zero and the range.
 */
using Melvorio;
using Melvorio.BulkSerialize;
using System;
using UnityEngine;

namespace Melvorio
{
    public class SAFindFloor : StateAction
    {
        public float seekRange;

        public override void Happen(GameAgent ga)
        {
            if (!ga.TryGetMovement(out GameAgentMovement gam)) return;
            gam.FindFloorAndParent(seekRange);
        }

        public override void EditDraw(EditDrawer ed)
        {
            seekRange = ed.FloatField("Seek Range", seekRange, GUILayout.MaxWidth(100));
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt((int)SAType.FIND_FLOOR);
            w.AddInt(0);
            w.AddFloat(seekRange);
        }
        /// <summary>
        /// Skips the two leading ints, then reads the one float written by WriteSerial.
        /// </summary>
        public static SAFindFloor ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new SAFindFloor()
            {
                seekRange = r.GetNextFloat()
            };
        }
    }
}
