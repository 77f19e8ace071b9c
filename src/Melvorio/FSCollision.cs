/*
 * Turns one of an agent's movement collision facts into a float for scripts. The four wall-contact
 * flags come back as 1 or 0, and the parent's order_added is returned as a number. GetValue
 * fetches the agent's movement component on each call and yields 0 when the agent has none.
 * Serialization writes the collision type id, a version of 0 and the chosen attribute as an int.
 * ReadSerial skips the first two ints because FloatSource.ReadSerial only peeks the id before
 * dispatching here.
 */
using UnityEngine;

namespace Melvorio
{
    public class FSCollision : FloatSource
    {
        public enum CollisionAttribute
        {
            touchBottom,
            touchTop,
            touchLeft,
            touchRight,
            parentOrderAdded,
        }
        /// <summary>
        /// Selects which fact GetValue reports. It is saved as its int value, so the member order
        /// above fixes the meaning of stored data.
        /// </summary>
        public CollisionAttribute ca;

        public override float GetValue(GameAgent ga)
        {
            GameAgentMovement movement;
            if (!ga.TryGetMovement(out movement))
            {
                return 0.0f;
            }

            switch (ca)
            {
                case CollisionAttribute.touchBottom:
                    if (!movement.MovementState.walls.touchBottom)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case CollisionAttribute.touchTop:
                    if (!movement.MovementState.walls.touchTop)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case CollisionAttribute.touchLeft:
                    if (!movement.MovementState.walls.touchLeft)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case CollisionAttribute.touchRight:
                    if (!movement.MovementState.walls.touchRight)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case CollisionAttribute.parentOrderAdded:
                    return movement.MovementState.parent.order_added;
            }
            // Reached only when ca holds an int outside the enum, which the cast in ReadSerial
            // allows; a stored 7, for example, reads as 0.
            return 0.0f;
        }
        public override void EditDraw(EditDrawer ed)
        {
            ca = (CollisionAttribute)ed.EnumPopup("Collision", ca, GUILayout.MaxWidth(100.0f));
        }
        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.CollisionId);
            w.AddInt(0);
            w.AddInt((int)ca);
        }
        static public FSCollision ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSCollision { ca = (CollisionAttribute)r.GetNextInt() };
        }
    }
}
