/*
 * Base of the jump kinds: its defaults finish at once with zero velocity, and subclasses override
 * the hooks they need. Serialization writes a type tag first. ReadSerial peeks at that tag without
 * consuming it and hands the reader to the matching subclass, which reads the tag itself.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A velocity an agent follows for a while, started and stepped by GameAgentJumps. The base
    /// adds nothing and is done at once.
    /// </summary>
    public class Jump
    {
        /// <summary>
        /// Also the type tag written first by each kind; never renumber.
        /// </summary>
        public enum TypeId
        {
            JumpId = 0,
            HoldId = 2,
            AirdashId = 3,
            KnockbackId = 4
        }

        /// <summary>
        /// Null until PrepareJump sets it.
        /// </summary>
        protected GameAgent agent;

        public virtual TypeId GetTypeId()
        {
            return TypeId.JumpId;
        }

        public virtual void PrepareJump(GameAgent ga)
        {
            agent = ga;
        }

        public virtual void BeginJump()
        {
        }

        public virtual void UpdateJump(float dt)
        {
        }

        public virtual void EndJump()
        {
        }

        public virtual bool JumpIsDone()
        {
            return true;
        }

        public virtual void Landed()
        {
        }

        public virtual void Bounced()
        {
        }

        public virtual Vector2 GetJumpVel()
        {
            return Vector2.zero;
        }

        public virtual void EditDraw(EditDrawer ed)
        {
        }

        public virtual void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.JumpId);
            // The second int is written as 0 and skipped by ReadSerialBase.
            w.AddInt(0);
        }

        static Jump ReadSerialBase(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new Jump();
        }

        public static Jump ReadSerial(BulkSerialize.Reader r)
        {
            // PeekNextInt leaves the tag in the stream for the chosen reader to consume.
            TypeId id = (TypeId)r.PeekNextInt();
            switch (id)
            {
                case TypeId.JumpId: return ReadSerialBase(r);
                case TypeId.HoldId: return HoldJump.ReadSerial(r);
                case TypeId.AirdashId: return AirDashJump.ReadSerial(r);
                case TypeId.KnockbackId: return KnockbackJump.ReadSerial(r);
                // An unknown tag is logged, then two ints are consumed as for a base jump, and the
                // result is a jump that does nothing.
                default:
                    Debug.LogError("Unimplemented Jump serialization for id: " + id);
                    return ReadSerialBase(r);
            }
        }
    }
}
