/*
 * Plain serializable data: every field is a number, bool or enum, so a prop holds no references
 * and is set in the inspector or in code. dmgtot is the one derived value, combining the prop's
 * own damage with the running match's damage setting. Empty and CopyFrom overwrite an existing
 * instance in place instead of replacing it, so holders of a reference see the change. Empty
 * relies on CopyFrom, so both depend on its field list being complete.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// What a hitbox does on contact: damage, knockback and stun, lag, direction rules, grab rules
    /// and DI. Angles are in degrees; GameRules and AgentCombatUtilities read the rest.
    /// </summary>
    [System.Serializable]
    public class AtkProp
    {
        public enum Direction
        {
            Up,
            Mid,
            Down,
        }

        public enum AtkType
        {
            Normal,
            Power,
            Projectile,
            Grab,
            Transient,
        }

        public enum KnockbackType
        {
            Normal,
            Set,
            Exact,
        }

        /// <summary>
        /// The grab kinds as bits; a grab takes only a defender whose GrabType shares a bit with it.
        /// </summary>
        [System.Flags]
        public enum GrabType
        {
            /// <summary>
            /// None has no bit set, so a bitwise AND with it is always zero and it shares a bit
            /// with no value.
            /// </summary>
            None = 0,
            Normal = 1,
            Command = 2,
            Forced = 4,
        }

        /// <summary>
        /// Each member carries the same value as its GrabType bit, so casting a Grab to GrabType
        /// gives a single-bit flag; there is no None here.
        /// </summary>
        public enum Grab
        {
            Normal = GrabType.Normal,
            Command = GrabType.Command,
            Forced = GrabType.Forced,
        }

        public enum Hit
        {
            Any,
            Grounded,
            Airborne,
        }

        public enum HitInDirection
        {
            Anywhere,
            Forward,
            Behind,
            Above,
            Below,
            ForwardOrAbove,
            ForwardOrBelow,
            BehindOrAbove,
            BehindOrBelow,
            ForwardAndAbove,
            ForwardAndBelow,
            BehindAndAbove,
            BehindAndBelow,
        }

        public enum DIType
        {
            None,
            Horizontal,
            Vertical,
            Any,
            Auto,
        }

        public Direction dir;
        public AtkType type;
        public float dmg;
        /// <summary>
        /// The multipliers default to 1, so a prop that sets only dmg or knockback keeps those
        /// values unchanged.
        /// </summary>
        public float dmgmult = 1f;
        public float angle;
        public KnockbackType kb_type;
        public float knockback;
        public float kbgain;
        public float kbmult = 1f;
        public float extrakbabovekb;
        public float extrakbmult = 1f;
        public int stun;
        public float stungain;
        public float hitlag;
        public float hitlagself;
        public float blocklag;
        public GrabType grab = GrabType.Normal;
        public int grablevel;
        public Hit hitOpponent;
        public HitInDirection hitInDirection;
        public DIType di_type;
        public float di_in;
        public float di_out;
        public bool unblockable;
        public bool reversible;
        public bool pierceinvincible;
        public bool forcejabreset;
        public bool directionalfx;
        public bool launcher;
        public float launchAboveKnockBack;
        public int launcharmorlevel;
        public bool killshot;

        /// <summary>
        /// The damage this prop deals in the given match: base damage times the hitbox's and the
        /// match's damage multipliers.
        /// </summary>
        public float dmgtot(GameInstance context)
        {
            // For example, dmg 10, dmgmult 1.5 and a match damage of 0.8 give 10 × 1.5 × 0.8 = 12;
            // a zero in any factor gives 0.
            return dmg * dmgmult * context.gpSettings.damage;
        }

        /// <summary>
        /// Back to a prop that deals and causes nothing.
        /// </summary>
        public void Empty()
        {
            // A new instance carries the field initializers. After Empty, dmgmult, kbmult and
            // extrakbmult are 1 and grab is Normal, while the other fields are 0, false or the
            // enum's first member.
            CopyFrom(new AtkProp());
        }

        /// <summary>
        /// A field added to the class must also be copied here, or both CopyFrom and Empty will
        /// leave it unchanged. A null o throws on its first read.
        /// </summary>
        public void CopyFrom(AtkProp o)
        {
            dir = o.dir;
            type = o.type;
            dmg = o.dmg;
            dmgmult = o.dmgmult;
            angle = o.angle;
            kb_type = o.kb_type;
            knockback = o.knockback;
            kbgain = o.kbgain;
            kbmult = o.kbmult;
            extrakbabovekb = o.extrakbabovekb;
            extrakbmult = o.extrakbmult;
            stun = o.stun;
            stungain = o.stungain;
            hitlag = o.hitlag;
            hitlagself = o.hitlagself;
            blocklag = o.blocklag;
            grab = o.grab;
            grablevel = o.grablevel;
            hitOpponent = o.hitOpponent;
            hitInDirection = o.hitInDirection;
            di_type = o.di_type;
            di_in = o.di_in;
            di_out = o.di_out;
            unblockable = o.unblockable;
            reversible = o.reversible;
            pierceinvincible = o.pierceinvincible;
            forcejabreset = o.forcejabreset;
            directionalfx = o.directionalfx;
            launcher = o.launcher;
            launchAboveKnockBack = o.launchAboveKnockBack;
            launcharmorlevel = o.launcharmorlevel;
            killshot = o.killshot;
        }
    }
}
