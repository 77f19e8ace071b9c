using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// The agent's hitlag: frames of lag left and time passed, for its state and its movement.
    /// Writing a lag attribute sets the lag left; the times are read-only.
    /// </summary>
    public class FSLag : FloatSource
    {
        /// <summary>
        /// Stored as an int: append new entries only.
        /// </summary>
        public enum Attributes
        {
            stateLag,
            moveLag,
            stateTimePassed,
            moveTimePassed
        }

        public Attributes attr;

        public override float GetValue(GameAgent ga)
        {
            switch (attr)
            {
                case Attributes.stateLag: return ga.lagState.LagRemain;
                case Attributes.moveLag: return ga.lagMovement.LagRemain;
                case Attributes.stateTimePassed: return ga.lagState.TotalTPassed;
                default: return ga.lagMovement.TotalTPassed;
            }
        }

        public override void SetValue(float value, GameAgent ga)
        {
            if (attr == Attributes.stateLag)
            {
                ga.lagState.SetLag(value);
            }
            else if (attr == Attributes.moveLag)
            {
                ga.lagMovement.SetLag(value);
            }
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.LagId);
            w.AddInt(0);
            w.AddInt((int)attr);
        }

        static public FSLag ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSLag { attr = (Attributes)r.GetNextInt() };
        }

        public override void EditDraw(EditDrawer ed)
        {
            attr = (Attributes)ed.EnumPopup("Lag", attr, GUILayout.MaxWidth(150f));
        }
    }
}
