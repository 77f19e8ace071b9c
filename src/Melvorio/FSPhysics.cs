/*
 * Reports a physics setting as a float, which for the one member is the gravity held in the
 * agent's context gpSettings. It uses the same id, version and enum-int serialization layout as
 * the other float sources.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    public class FSPhysics : FloatSource
    {
        public enum PhysicsAttribute
        {
            gravity
        }
        public PhysicsAttribute pa;

        public override float GetValue(GameAgent ga)
        {
            /*
             * Gravity is returned positive, because it is a postive value when handling scripts.
             */

            if (pa == PhysicsAttribute.gravity)
            {
                return ga.Context.gpSettings.gravity;
            }
            // Any other pa, such as an out-of-range int cast in ReadSerial, yields 0.
            return 0.0f;
        }
        public override void EditDraw(EditDrawer ed)
        {
            pa = (PhysicsAttribute)ed.EnumPopup("Physics Attribute", pa, GUILayout.MaxWidth(100.0f));
        }
        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.PhysicsId);
            w.AddInt(0);
            w.AddInt((int)pa);
        }
        /// <summary>
        /// The two skipped ints are the type id and version that WriteSerial put before the
        /// attribute.
        /// </summary>
        static public FSPhysics ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSPhysics { pa = (PhysicsAttribute)r.GetNextInt() };
        }
    }
}
