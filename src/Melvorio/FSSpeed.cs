using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// How fast time runs: the agent's state and movement step this frame in frames (0 during lag),
    /// and the game speed. Only the game speed can be written.
    /// </summary>
    public class FSSpeed : FloatSource
    {
        /// <summary>
        /// Stored as an int: append new entries only.
        /// </summary>
        public enum Attributes
        {
            stateSpeed,
            moveSpeed,
            gameSpeed
        }

        public Attributes attr;

        public override float GetValue(GameAgent ga)
        {
            switch (attr)
            {
                case Attributes.stateSpeed: return ga.state_dt;
                case Attributes.moveSpeed: return ga.move_dt;
                default: return ga.Context.gpSettings.gamespeed;
            }
        }

        public override void SetValue(float value, GameAgent ga)
        {
            if (attr == Attributes.gameSpeed)
            {
                ga.Context.gpSettings.gamespeed = value;
            }
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.SpeedId);
            w.AddInt(0);
            w.AddInt((int)attr);
        }

        static public FSSpeed ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSSpeed { attr = (Attributes)r.GetNextInt() };
        }

        public override void EditDraw(EditDrawer ed)
        {
            attr = (Attributes)ed.EnumPopup("Speed", attr, GUILayout.MaxWidth(150f));
        }
    }
}
