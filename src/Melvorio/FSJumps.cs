/*
 * Reads the agent's jump and air-dash counters, its jump-active flag and its jump velocity as
 * floats. It can also nudge the two total counters when a value is written. Writes compare the new
 * value with the current total and make at most one change. They never set the counter to the
 * value directly.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// The agent's jumps. The "left" counts read as GameAgentJumps gives them; writing a total below
    /// the current one spends one, above it refills. The rest is read-only. No jumps component: 0.
    /// </summary>
    public class FSJumps : FloatSource
    {
        /// <summary>
        /// Stored as an int: append new entries only.
        /// </summary>
        public enum Attributes
        {
            jumpsLeft,
            totalAirJumpsLeft,
            airDashesLeft,
            totalAirDashesLeft,
            jumpActive,
            jumpVel_X,
            jumpVel_Y
        }

        public Attributes attr;

        public override float GetValue(GameAgent ga)
        {
            // The lookup returns the cached component and does not call FindComponentsOnce, so
            // before Awake or Initiate it reads 0.
            if (!ga.TryGetJumps(out GameAgentJumps j))
            {
                return 0f;
            }
            switch (attr)
            {
                case Attributes.jumpsLeft: return j.JumpsLeft;
                case Attributes.totalAirJumpsLeft: return j.TotalAirJumpsLeft;
                case Attributes.airDashesLeft: return j.AirDashesLeft;
                case Attributes.totalAirDashesLeft: return j.TotalAirDashesLeft;
                // The bool reads as 1 or 0.
                case Attributes.jumpActive: return j.JumpActive ? 1f : 0f;
                case Attributes.jumpVel_X: return j.JumpVel.x;
                // The default case serves jumpVel_Y and any unknown stored value.
                default: return j.JumpVel.y;
            }
        }

        public override void SetValue(float value, GameAgent ga)
        {
            if (!ga.TryGetJumps(out GameAgentJumps j))
            {
                return;
            }
            // Only these two attributes can be written; writing any other attribute does nothing.
            if (attr == Attributes.totalAirJumpsLeft)
            {
                // One step per write: if the total reads 2, writing 0 calls ExpendAirJump once,
                // not twice. Writing 2 again does nothing.
                if (value < j.TotalAirJumpsLeft) j.ExpendAirJump();
                else if (value > j.TotalAirJumpsLeft) j.ResetAirJumps();
            }
            else if (attr == Attributes.totalAirDashesLeft)
            {
                // Air dashes follow the same one-step rule: any value above the current total
                // calls ResetAirDashes, not a partial refill.
                if (value < j.TotalAirDashesLeft) j.ExpendAirDash();
                else if (value > j.TotalAirDashesLeft) j.ResetAirDashes();
            }
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.JumpsId);
            w.AddInt(0);
            // Type id, 0, attr: ReadSerial skips the first two ints and reads attr back.
            w.AddInt((int)attr);
        }

        static public FSJumps ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSJumps { attr = (Attributes)r.GetNextInt() };
        }

        public override void EditDraw(EditDrawer ed)
        {
            attr = (Attributes)ed.EnumPopup("Jumps", attr, GUILayout.MaxWidth(150f));
        }
    }
}
