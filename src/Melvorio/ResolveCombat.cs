/*
 * Resolves one frame of fighting-game combat among up to 64 agents, using a reusable array of
 * CombatData snapshots. PrepareResolve turns serialized effect and sound names into integer ids
 * once. Each frame, ResolveCombatLinear fills a snapshot per agent through FillCombatData and then
 * runs three stages. First, attacks are tested against attacks through the interaction tables in
 * AttackInteraction and AttackInteractionProjectile. Second, hitboxes are tested against hurt sets
 * through AttackOnHurtSet, which also collects grab candidates into potentialGrabs. Third, those
 * grab candidates are registered. Outcomes are ORed into per-agent CombatFate entries between
 * BeginFates and FinishFates; the combatGeneralUseful flags carry the "attack already clashed"
 * state from the first stage to the second.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Melvorio
{
    /// <summary>
    /// Serializable, so Unity stores the effect and sound name fields below with whatever object
    /// owns this resolver. The remaining fields are per-frame scratch state sized for 64 agents.
    /// </summary>
    [Serializable]
    public class ResolveCombat
    {
        /// <summary>
        /// Names of visual effects. PrepareResolve turns each one into an integer id through
        /// context.fx.GetFxId.
        /// </summary>
        [SerializeField]
        string blockFXId;
        [SerializeField]
        string wellBlockFXId;
        [SerializeField]
        string perfectBlockFXId;
        [SerializeField]
        string clangFXId;
        [SerializeField]
        string powerClangFXId;
        [SerializeField]
        string grabClangFXId;
        [SerializeField]
        string reboundFXId;
        [SerializeField]
        string spinoutFXId;
        [SerializeField]
        string stunFXId;
        [SerializeField]
        string stunTurnFXId;
        [SerializeField]
        string invincibleFXId;
        /// <summary>
        /// Names of sound effects. PrepareResolve turns each one into an integer id through
        /// context.sfxhandler.GetSFXId.
        /// </summary>
        [SerializeField]
        string clangSFXId;
        [SerializeField]
        string grabClangSFXId;
        [SerializeField]
        string powerClangSFXId;
        [SerializeField]
        string reboundSFXId;
        [SerializeField]
        string redirectSFXId;
        [SerializeField]
        string spinoutSFXId;
        [SerializeField]
        string stunSFXId;
        [SerializeField]
        string stunTurnSFXId;
        [SerializeField]
        string invincibleSFXId;

        /// <summary>
        /// Resolved ids start at -1, and every spawn or play site checks for an id &gt;= 0. Until
        /// PrepareResolve runs, or whenever a lookup yields a negative id, that effect or sound is
        /// quietly skipped.
        /// </summary>
        int blockFX = -1;
        int wellBlockFX = -1;
        int perfectBlockFX = -1;
        int clangFX = -1;
        int powerClangFX = -1;
        int grabClangFX = -1;
        int reboundFX = -1;
        int spinoutFX = -1;
        int stunFX = -1;
        int stunTurnFX = -1;
        int invincibleFX = -1;
        int clangSFX = -1;
        int grabClangSFX = -1;
        int powerClangSFX = -1;
        int reboundSFX = -1;
        int redirectSFX = -1;
        int spinoutSFX = -1;
        int stunSFX = -1;
        int stunTurnSFX = -1;
        int invincibleSFX = -1;

        /// <summary>
        /// Outcome of a hitbox against a hurt set, or of a grab against an attack. AttackOnHurtSet
        /// ranks candidates with &gt;= and &gt;, so this declaration order matters: a Block contact
        /// replaces a Normal one, and an Invincible hurtbox replaces anything.
        /// </summary>
        public enum ATKHIT
        {
            NOHIT,
            NORMAL,
            BLOCK,
            INVINCIBLE,
            GRABARMORED
        }

        /// <summary>
        /// How two attacks meet. ResolveCombatLinear maps each value to a CombatFate.EndResult plus
        /// an optional effect and sound; NO_INTERACTION skips the pair entirely.
        /// </summary>
        public enum ATKINTERACT
        {
            NO_INTERACTION,
            CLANG,
            CLANGPOWER,
            REBOUND,
            IGNORE_OPPONENT,
            REDIRECT,
            SPINOUT,
            STUN,
            STUNTURN,
            DESTROYED
        }

        /// <summary>
        /// A grab found during the hit pass, held as two slot indices into combatData.
        /// TryGetPotentialGrab keeps at most one entry per grabbed slot, and the entry is confirmed
        /// after all hits of the frame are done.
        /// </summary>
        public struct PotentialGrab
        {
            public int grabbing;
            public int grabbed;
        }

        List<int> maybeInvolvedInGrabs = new List<int>();
        /// <summary>
        /// Cleared at the start of each ResolveCombatLinear and filled in attacker-slot order. When
        /// two attackers reach the same defender, the lower slot's entry is the one kept.
        /// </summary>
        List<PotentialGrab> potentialGrabs = new List<PotentialGrab>();

        /// <summary>
        /// Per-frame snapshot of one agent. The pair loops read these plain fields instead of
        /// calling back into the agent; slots are reused from frame to frame and are rewritten by
        /// FillCombatData.
        /// </summary>
        public struct CombatData
        {
            /// <summary>
            /// The agent's addedToContextOrder. This value, not the slot index, is the key passed
            /// to the attack's Ignores and ReadyIgnore and to the grab index.
            /// </summary>
            public int contextOrder;
            /// <summary>
            /// Slot in combatData, which is the agent's position in the agents array. PotentialGrab
            /// and HitInWorld records refer to agents by this number.
            /// </summary>
            public int combatIndex;
            public bool hasCombatBBox;
            public AABB2D combatBBox;

            public AABB2D atkBBox;
            public AABB2D hrtBBox;

            /// <summary>
            /// Team checks are directional: an attacker's attackTeam is tested against the target's
            /// defendTeam with GameRules.EnemyTeams. gameTeam is only copied into hit records.
            /// </summary>
            public int gameTeam;
            public int attackTeam;
            public int defendTeam;
            public CombatFate.HitInWorld.SpecialCase specialCase;

            public int playerIndex;
            public bool isPlayer;
            public bool isProjectile;
            /// <summary>
            /// Compared between two Projectile boxes: the strictly higher level survives, and equal
            /// or lower levels are destroyed.
            /// </summary>
            public int projectileLevel;
            public bool isItem;

            public bool hasCombat;
            public bool invincible;
            public bool getGrabbed;
            /// <summary>
            /// Frames counted by the combat component, or -1 without one. GetBlockQuality compares
            /// this value against the game's blockTimingWindow.
            /// </summary>
            public int blockTimingFrames;
            /// <summary>
            /// Held block directions. GetBlockQuality and WellBlocked compare them by sign against
            /// the attack direction and against the side the hit comes from.
            /// </summary>
            public int blockHoldVertical;
            public int blockHoldHorizontal;
            public float criticalDamage;
            public bool hasAttack;
            /// <summary>
            /// Cached box counts. These bound every hitbox and hurtbox loop below, so the loops
            /// never ask the attack or hurt set for a count again.
            /// </summary>
            public int hitboxCount;
            public bool hasInteractingHitbox;
            public bool hasHurtset;
            public int hurtboxCount;
            /// <summary>
            /// A grab is attempted on this agent only while this value is &lt;= 0, the agent
            /// accepts grabs, and the agent is not already in a grab.
            /// </summary>
            public int grabInvulnerability;
            /// <summary>
            /// Passed as the defender's grab type. A grab hitbox gets through only if its prop.grab
            /// flags share at least one bit with this mask.
            /// </summary>
            public AtkProp.GrabType grabType;
            public Vector2 position;
            public Vector2 center;
            public Vector2 velocity;
            public bool grounded;
            public float direction;
            public float damage;
            public float weight;

            public GameAgent agent;
            public GameAgentCombat cmb;
            public GameAgentAttack atk;
            public GameAgentHurtset hrt;
        }

        bool[] combatHasBbox = new bool[64];
        AABB2D[] combatBboxes = new AABB2D[64];
        bool[] combatProjectileGettingGrabbed = new bool[64];
        bool[] combatProjectileGettingDestroyed = new bool[64];
        bool[] combatProjectileUseful = new bool[64];
        /// <summary>
        /// Set in the clash pass when an agent's attack met another attack with any result except
        /// IGNORE_OPPONENT. The hit pass then skips that agent's attack, grabs included.
        /// </summary>
        bool[] combatGeneralUseful = new bool[64];
        AgentLoop[] combatLoops = new AgentLoop[64];

        /// <summary>
        /// Fixed at 64 slots. ResolveCombatLinear processes min(agents.Length, 64) agents, so an
        /// agent at array index 64 or above takes no part in combat.
        /// </summary>
        CombatData[] combatData = new CombatData[64];
        
        /// <summary>
        /// Capacity of the inline buffer in AgentLoop: 15 one-byte indices.
        /// </summary>
        public const int maxLoop = 15;

        /// <summary>
        /// Fixed-size inline list. length tells how many entries of indices are valid, and the
        /// fixed buffer keeps the storage inside the struct rather than in a separate heap array.
        /// </summary>
        public struct AgentLoop
        {
            public byte length;
            public unsafe fixed byte indices[maxLoop];
        }

        /// <summary>
        /// Looks up every serialized name through the game instance's fx and sound handlers.
        /// ResolveCombatLinear only spawns or plays ids &gt;= 0, so without this call the combat
        /// logic still runs but no effects or sounds appear.
        /// </summary>
        public void PrepareResolve(GameInstance context)
        {
            blockFX = context.fx.GetFxId(blockFXId);
            wellBlockFX = context.fx.GetFxId(wellBlockFXId);
            perfectBlockFX = context.fx.GetFxId(perfectBlockFXId);
            clangFX = context.fx.GetFxId(clangFXId);
            powerClangFX = context.fx.GetFxId(powerClangFXId);
            grabClangFX = context.fx.GetFxId(grabClangFXId);
            reboundFX = context.fx.GetFxId(reboundFXId);
            spinoutFX = context.fx.GetFxId(spinoutFXId);
            stunFX = context.fx.GetFxId(stunFXId);
            stunTurnFX = context.fx.GetFxId(stunTurnFXId);
            invincibleFX = context.fx.GetFxId(invincibleFXId);
            clangSFX = context.sfxhandler.GetSFXId(clangSFXId);
            grabClangSFX = context.sfxhandler.GetSFXId(grabClangSFXId);
            powerClangSFX = context.sfxhandler.GetSFXId(powerClangSFXId);
            reboundSFX = context.sfxhandler.GetSFXId(reboundSFXId);
            redirectSFX = context.sfxhandler.GetSFXId(redirectSFXId);
            spinoutSFX = context.sfxhandler.GetSFXId(spinoutSFXId);
            stunSFX = context.sfxhandler.GetSFXId(stunSFXId);
            stunTurnSFX = context.sfxhandler.GetSFXId(stunTurnSFXId);
            invincibleSFX = context.sfxhandler.GetSFXId(invincibleSFXId);
        }

        /// <summary>
        /// Puts every id back to -1 and drops the agent references held in all 64 slots, so those
        /// agents are no longer reachable from this object. PrepareResolve must run again before
        /// effects and sounds come back.
        /// </summary>
        public void DestroyCleanUp()
        {
            blockFX = -1;
            wellBlockFX = -1;
            perfectBlockFX = -1;
            clangFX = -1;
            powerClangFX = -1;
            grabClangFX = -1;
            reboundFX = -1;
            spinoutFX = -1;
            stunFX = -1;
            stunTurnFX = -1;
            invincibleFX = -1;
            clangSFX = -1;
            grabClangSFX = -1;
            powerClangSFX = -1;
            reboundSFX = -1;
            redirectSFX = -1;
            spinoutSFX = -1;
            stunSFX = -1;
            stunTurnSFX = -1;
            invincibleSFX = -1;

            for (int i = 0; i < combatData.Length; i++)
            {
                combatData[i].agent = null;
            }
        }

        /// <summary>
        /// Linear search that matches on the grabbed slot only. pgIndex is 0 on a miss, so callers
        /// must check the return value; for example, with entries (2 grabs 5) and (3 grabs 1),
        /// possible = 1 gives true with pgIndex = 1.
        /// </summary>
        bool TryGetPotentialGrab(int possible, out int pgIndex)
        {
            int pgCount = potentialGrabs.Count;
            for (int i = 0; i < pgCount; i++)
            {
                if (potentialGrabs[i].grabbed == possible)
                {
                    pgIndex = i;
                    return true;
                }
            }
            pgIndex = 0;
            return false;
        }

        /// <summary>
        /// Drops the agent references in all 64 slots but leaves the resolved ids alone, unlike
        /// DestroyCleanUp.
        /// </summary>
        public void ClearData()
        {
            for (int i = 0; i < combatData.Length; i++)
            {
                combatData[i].agent = null;
            }
        }

        /// <summary>
        /// Decides how two attacks meet, from atk_f's point of view. It scans every pair of the
        /// first attack's hitboxes against the second attack's hitboxes, skipping Grab and
        /// Transient boxes on both sides, and returns as soon as an overlapping pair that passes
        /// the gate below reaches a deciding table entry.
        /// </summary>
        ATKINTERACT AttackInteraction(GameAgentAttack atk_f, GameAgentAttack atk_i, int hbfc, int hbic, int projectile_f, int projectile_i, out Vector3 hitPt, out bool didInteract, out AtkProp.Direction redirect, out bool redirReversible)
        {
            // The out parameters get defaults so that every early return leaves them defined.
            // redirect and redirReversible change only on a REDIRECT result.
            hitPt = Vector3.zero;
            didInteract = false;
            redirect = AtkProp.Direction.Mid;
            redirReversible = false;

            if (atk_f == null || atk_i == null)
                return ATKINTERACT.NO_INTERACTION;
            // Whole-attack bounding-box test, run before the per-box pairs.
            if (!atk_f.Bbox.Intersects(atk_i.Bbox))
                return ATKINTERACT.NO_INTERACTION;

            for (int i = 0; i < hbfc; i++)
            {
                HitBox fhb = atk_f.GetHitBox(i);
                if (fhb.prop.type != AtkProp.AtkType.Grab && fhb.prop.type != AtkProp.AtkType.Transient)
                {
                    for (int j = 0; j < hbic; j++)
                    {
                        HitBox ihb = atk_i.GetHitBox(j);
                        if (ihb.prop.type != AtkProp.AtkType.Grab && ihb.prop.type != AtkProp.AtkType.Transient)
                        {
                            // At least one of the two boxes must have activeHit set, so two
                            // inactive boxes never interact.
                            bool f_interact = fhb.activeHit;
                            bool i_interact = ihb.activeHit;
                            if (f_interact || i_interact)
                            {
                                // Cheap bounding-box test first, then the exact shape test with
                                // Intersect.
                                if (fhb.cb.Bbox.Intersects(ihb.cb.Bbox))
                                {
                                    if (fhb.cb.Intersect(ihb.cb))
                                    {
                                        // didInteract and hitPt are set before the gate. If this
                                        // pair then fails the gate, they still hold this contact,
                                        // and the scan moves on and may overwrite them.
                                        didInteract = true;
                                        hitPt = fhb.cb.IntersectPointAccurate(ihb.cb);
                                        AtkProp.AtkType type_f = fhb.prop.type;
                                        AtkProp.AtkType type_i = ihb.prop.type;

                                        // The gate passes when both boxes are active, when both
                                        // are Power, or when an inactive Power box meets a
                                        // Projectile box on either side. For example, an active
                                        // Normal box against an inactive Normal box fails, and the
                                        // scan continues to the next pair.
                                        if ((f_interact && i_interact) ||
                                            (type_f == AtkProp.AtkType.Power && type_i == AtkProp.AtkType.Power) ||
                                            (!f_interact && type_f == AtkProp.AtkType.Power && type_i == AtkProp.AtkType.Projectile) ||
                                            (!i_interact && type_i == AtkProp.AtkType.Power && type_f == AtkProp.AtkType.Projectile))
                                        {
                                            switch (type_f)
                                            {
                                                case AtkProp.AtkType.Normal:
                                                    {
                                                        switch (type_i)
                                                        {
                                                            // Normal against Normal clangs only when both boxes
                                                            // have the same direction; otherwise the result is
                                                            // no interaction.
                                                            case AtkProp.AtkType.Normal:
                                                                if (fhb.prop.dir != ihb.prop.dir)
                                                                    return ATKINTERACT.NO_INTERACTION;
                                                                return ATKINTERACT.CLANG;
                                                            // Normal against Power: the same direction gives
                                                            // REBOUND. The mismatched pairs (f Up, i Mid), (f
                                                            // Down, i Up) and (f Mid, i Down) give
                                                            // IGNORE_OPPONENT, and the other mismatches give
                                                            // CLANG; for example, f Down against i Mid gives
                                                            // CLANG.
                                                            case AtkProp.AtkType.Power:
                                                                if (fhb.prop.dir == ihb.prop.dir)
                                                                    return ATKINTERACT.REBOUND;
                                                                else
                                                                {
                                                                    switch (ihb.prop.dir)
                                                                    {
                                                                        case AtkProp.Direction.Mid:
                                                                            if (fhb.prop.dir == AtkProp.Direction.Up)
                                                                                return ATKINTERACT.IGNORE_OPPONENT;
                                                                            return ATKINTERACT.CLANG;
                                                                        case AtkProp.Direction.Up:
                                                                            if (fhb.prop.dir == AtkProp.Direction.Down)
                                                                                return ATKINTERACT.IGNORE_OPPONENT;
                                                                            return ATKINTERACT.CLANG;
                                                                        case AtkProp.Direction.Down:
                                                                            if (fhb.prop.dir == AtkProp.Direction.Mid)
                                                                                return ATKINTERACT.IGNORE_OPPONENT;
                                                                            return ATKINTERACT.CLANG;
                                                                        default:
                                                                            break;
                                                                    }
                                                                }
                                                                // A direction other than Mid, Up or Down falls out
                                                                // of the inner switch to here, and the scan goes on
                                                                // to the next pair.
                                                                break;
                                                            // A Normal box meeting a Projectile box returns at
                                                            // once, so later pairs of these two attacks are not
                                                            // examined.
                                                            case AtkProp.AtkType.Projectile:
                                                                return ATKINTERACT.NO_INTERACTION;
                                                            default:
                                                                break;
                                                        }
                                                    }
                                                    break;
                                                case AtkProp.AtkType.Power:
                                                    {
                                                        switch (type_i)
                                                        {
                                                            // Power against Normal, from the Power side: the
                                                            // same direction gives no interaction. The pairs (f
                                                            // Up, i Mid), (f Down, i Up) and (f Mid, i Down)
                                                            // clang, and every other mismatch gives no
                                                            // interaction.
                                                            case AtkProp.AtkType.Normal:
                                                                if (fhb.prop.dir == ihb.prop.dir)
                                                                    return ATKINTERACT.NO_INTERACTION;
                                                                else
                                                                {
                                                                    switch (ihb.prop.dir)
                                                                    {
                                                                        case AtkProp.Direction.Mid:
                                                                            if (fhb.prop.dir != AtkProp.Direction.Up)
                                                                                return ATKINTERACT.NO_INTERACTION;
                                                                            return ATKINTERACT.CLANG;
                                                                        case AtkProp.Direction.Up:
                                                                            if (fhb.prop.dir != AtkProp.Direction.Down)
                                                                                return ATKINTERACT.NO_INTERACTION;
                                                                            return ATKINTERACT.CLANG;
                                                                        case AtkProp.Direction.Down:
                                                                            if (fhb.prop.dir != AtkProp.Direction.Mid)
                                                                                return ATKINTERACT.NO_INTERACTION;
                                                                            return ATKINTERACT.CLANG;
                                                                        default:
                                                                            break;
                                                                    }
                                                                }
                                                                break;
                                                            // Power against Power: the same direction gives
                                                            // CLANGPOWER. (f Up, i Mid) gives STUNTURN, (f Down,
                                                            // i Up) gives SPINOUT, (f Mid, i Down) gives STUN,
                                                            // and any other mismatch gives IGNORE_OPPONENT.
                                                            case AtkProp.AtkType.Power:
                                                                if (fhb.prop.dir == ihb.prop.dir)
                                                                    return ATKINTERACT.CLANGPOWER;
                                                                else
                                                                {
                                                                    switch (ihb.prop.dir)
                                                                    {
                                                                        case AtkProp.Direction.Mid:
                                                                            if (fhb.prop.dir != AtkProp.Direction.Up)
                                                                                return ATKINTERACT.IGNORE_OPPONENT;
                                                                            return ATKINTERACT.STUNTURN;
                                                                        case AtkProp.Direction.Up:
                                                                            if (fhb.prop.dir != AtkProp.Direction.Down)
                                                                                return ATKINTERACT.IGNORE_OPPONENT;
                                                                            return ATKINTERACT.SPINOUT;
                                                                        case AtkProp.Direction.Down:
                                                                            if (fhb.prop.dir != AtkProp.Direction.Mid)
                                                                                return ATKINTERACT.IGNORE_OPPONENT;
                                                                            return ATKINTERACT.STUN;
                                                                        default:
                                                                            break;
                                                                    }
                                                                }
                                                                break;
                                                            // A Power box meeting a Projectile box leaves the
                                                            // Power side unaffected.
                                                            case AtkProp.AtkType.Projectile:
                                                                return ATKINTERACT.IGNORE_OPPONENT;
                                                            default:
                                                                break;
                                                        }
                                                    }
                                                    break;
                                                case AtkProp.AtkType.Projectile:
                                                    {
                                                        switch (type_i)
                                                        {
                                                            // A Projectile box is destroyed by a Normal box.
                                                            // Against a Power box it is redirected, taking that
                                                            // box's direction and reversible flag through the
                                                            // out parameters.
                                                            case AtkProp.AtkType.Normal:
                                                                return ATKINTERACT.DESTROYED;
                                                            case AtkProp.AtkType.Power:
                                                                redirect = ihb.prop.dir;
                                                                redirReversible = ihb.prop.reversible;
                                                                return ATKINTERACT.REDIRECT;
                                                            case AtkProp.AtkType.Projectile:
                                                                {
                                                                    // Example: level 2 against level 1 returns
                                                                    // IGNORE_OPPONENT for the level-2 side. Equal levels
                                                                    // return DESTROYED, and because the clash pass
                                                                    // evaluates each agent as the first side in turn,
                                                                    // both equal-level projectiles can end up destroyed.
                                                                    if (projectile_f > projectile_i)
                                                                        return ATKINTERACT.IGNORE_OPPONENT; //NOT DESTROYED, BUT note that we do not want to use it as a grab!
                                                                    else
                                                                        return ATKINTERACT.DESTROYED;
                                                                }
                                                            default:
                                                                break;
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return ATKINTERACT.NO_INTERACTION;//NOTE: We want the player to be able to attack opponents at the same time!
        }

        /// <summary>
        /// Same result tables as AttackInteraction, used when the first agent is itself a
        /// projectile. The differences: the other attack's Transient boxes are not skipped, one
        /// active side is enough with no extra Power gate, and a Projectile box meeting a Transient
        /// box is destroyed.
        /// </summary>
        ATKINTERACT AttackInteractionProjectile(GameAgentAttack atk_p, GameAgentAttack atk_i, int hbpc, int hbic, int projectile_p, int projectile_i, out Vector3 hitPt, out bool didInteract, out AtkProp.Direction redirect, out bool redirReversible)
        {
            hitPt = Vector3.zero;
            didInteract = false;
            redirect = AtkProp.Direction.Mid;
            redirReversible = false;

            if (atk_p == null || atk_i == null)
                return ATKINTERACT.NO_INTERACTION;
            if (!atk_p.Bbox.Intersects(atk_i.Bbox))
                return ATKINTERACT.NO_INTERACTION;

            for (int i = 0; i < hbpc; i++)
            {
                HitBox phb = atk_p.GetHitBox(i);
                if (phb.prop.type != AtkProp.AtkType.Grab && phb.prop.type != AtkProp.AtkType.Transient)
                {
                    for (int j = 0; j < hbic; j++)
                    {
                        HitBox ihb = atk_i.GetHitBox(j);
                        if (ihb.prop.type != AtkProp.AtkType.Grab)
                        {
                            // Example: an active projectile box overlapping an inactive Normal box
                            // reaches the table and returns DESTROYED for the projectile.
                            bool interact = phb.activeHit || ihb.activeHit;
                            if (interact)
                            {
                                if (phb.cb.Bbox.Intersects(ihb.cb.Bbox))
                                {
                                    if (phb.cb.Intersect(ihb.cb))
                                    {
                                        didInteract = true;

                                        hitPt = phb.cb.IntersectPointAccurate(ihb.cb);
                                        AtkProp.AtkType type_p = phb.prop.type;
                                        AtkProp.AtkType type_i = ihb.prop.type;
                                        // A Transient box on the other side matches no case when
                                        // this box is Normal or Power. It falls through to the
                                        // default, and the scan continues.
                                        switch (type_p)
                                        {
                                            case AtkProp.AtkType.Normal:
                                                {
                                                    switch (type_i)
                                                    {
                                                        case AtkProp.AtkType.Normal:
                                                            if (phb.prop.dir != ihb.prop.dir)
                                                                return ATKINTERACT.NO_INTERACTION;
                                                            return ATKINTERACT.CLANG;
                                                        case AtkProp.AtkType.Power:
                                                            if (phb.prop.dir == ihb.prop.dir)
                                                                return ATKINTERACT.REBOUND;
                                                            else
                                                            {
                                                                switch (ihb.prop.dir)
                                                                {
                                                                    case AtkProp.Direction.Mid:
                                                                        if (phb.prop.dir == AtkProp.Direction.Up)
                                                                            return ATKINTERACT.IGNORE_OPPONENT;
                                                                        return ATKINTERACT.CLANG;
                                                                    case AtkProp.Direction.Up:
                                                                        if (phb.prop.dir == AtkProp.Direction.Down)
                                                                            return ATKINTERACT.IGNORE_OPPONENT;
                                                                        return ATKINTERACT.CLANG;
                                                                    case AtkProp.Direction.Down:
                                                                        if (phb.prop.dir == AtkProp.Direction.Mid)
                                                                            return ATKINTERACT.IGNORE_OPPONENT;
                                                                        return ATKINTERACT.CLANG;
                                                                    default:
                                                                        break;
                                                                }
                                                            }
                                                            break;
                                                        case AtkProp.AtkType.Projectile:
                                                            return ATKINTERACT.NO_INTERACTION;
                                                        default:
                                                            break;
                                                    }
                                                }
                                                break;
                                            case AtkProp.AtkType.Power:
                                                {
                                                    switch (type_i)
                                                    {
                                                        case AtkProp.AtkType.Normal:
                                                            if (phb.prop.dir == ihb.prop.dir)
                                                                return ATKINTERACT.NO_INTERACTION;
                                                            else
                                                            {
                                                                switch (ihb.prop.dir)
                                                                {
                                                                    case AtkProp.Direction.Mid:
                                                                        if (phb.prop.dir != AtkProp.Direction.Up)
                                                                            return ATKINTERACT.NO_INTERACTION;
                                                                        return ATKINTERACT.CLANG;
                                                                    case AtkProp.Direction.Up:
                                                                        if (phb.prop.dir != AtkProp.Direction.Down)
                                                                            return ATKINTERACT.NO_INTERACTION;
                                                                        return ATKINTERACT.CLANG;
                                                                    case AtkProp.Direction.Down:
                                                                        if (phb.prop.dir != AtkProp.Direction.Mid)
                                                                            return ATKINTERACT.NO_INTERACTION;
                                                                        return ATKINTERACT.CLANG;
                                                                    default:
                                                                        break;
                                                                }
                                                            }
                                                            break;
                                                        case AtkProp.AtkType.Power:
                                                            if (phb.prop.dir == ihb.prop.dir)
                                                                return ATKINTERACT.CLANGPOWER;
                                                            else
                                                            {
                                                                switch (ihb.prop.dir)
                                                                {
                                                                    case AtkProp.Direction.Mid:
                                                                        if (phb.prop.dir != AtkProp.Direction.Up)
                                                                            return ATKINTERACT.IGNORE_OPPONENT;
                                                                        return ATKINTERACT.STUNTURN;
                                                                    case AtkProp.Direction.Up:
                                                                        if (phb.prop.dir != AtkProp.Direction.Down)
                                                                            return ATKINTERACT.IGNORE_OPPONENT;
                                                                        return ATKINTERACT.SPINOUT;
                                                                    case AtkProp.Direction.Down:
                                                                        if (phb.prop.dir != AtkProp.Direction.Mid)
                                                                            return ATKINTERACT.IGNORE_OPPONENT;
                                                                        return ATKINTERACT.STUN;
                                                                    default:
                                                                        break;
                                                                }
                                                            }
                                                            break;
                                                        case AtkProp.AtkType.Projectile:
                                                            return ATKINTERACT.IGNORE_OPPONENT;
                                                        default:
                                                            break;
                                                    }
                                                }
                                                break;
                                            case AtkProp.AtkType.Projectile:
                                                {
                                                    switch (type_i)
                                                    {
                                                        case AtkProp.AtkType.Normal:
                                                        case AtkProp.AtkType.Transient:
                                                            return ATKINTERACT.DESTROYED;
                                                        case AtkProp.AtkType.Power:
                                                            redirect = ihb.prop.dir;
                                                            redirReversible = ihb.prop.reversible;
                                                            return ATKINTERACT.REDIRECT;
                                                        case AtkProp.AtkType.Projectile:
                                                            {
                                                                if (projectile_p > projectile_i)
                                                                    return ATKINTERACT.IGNORE_OPPONENT; //NOT DESTROYED, BUT note that we do not want to use it as a grab!
                                                                else
                                                                    return ATKINTERACT.DESTROYED;
                                                            }
                                                        default:
                                                            break;
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return ATKINTERACT.NO_INTERACTION; //NOTE: We want the player to be able to attack opponents at the same time!
        }

        /// <summary>
        /// Returns the contact point of an overlapping pair of Grab boxes, one from each attack.
        /// All pairs are scanned, so the last overlapping pair in index order decides; Vector3.zero
        /// is returned when either attack is null or no pair overlaps.
        /// </summary>
        Vector3 GrabIntersectPoint(GameAgentAttack atk_f, GameAgentAttack atk_i, int hbfc, int hbic)
        {
            Vector3 hitPt = Vector3.zero;

            if (atk_f == null || atk_i == null)
                return hitPt;

            for (int i = 0; i < hbfc; i++)
            {
                HitBox fhb = atk_f.GetHitBox(i);
                if (fhb.prop.type == AtkProp.AtkType.Grab)
                {
                    for (int j = 0; j < hbic; j++)
                    {
                        HitBox ihb = atk_i.GetHitBox(j);
                        if (ihb.prop.type == AtkProp.AtkType.Grab)
                        {
                            if (fhb.cb.Bbox.Intersects(ihb.cb.Bbox))
                            {
                                if (fhb.cb.Intersect(ihb.cb))
                                {
                                    hitPt = fhb.cb.IntersectPointAccurate(ihb.cb);
                                }

                            }
                        }
                    }
                }
            }

            return hitPt;
        }

        /// <summary>
        /// Values 0, 1 and 2 line up with the counter in GetBlockQuality, which is cast directly to
        /// this enum.
        /// </summary>
        public enum BlockQuality
        {
            Basic,Good,Perfect
        }

        /// <summary>
        /// Awards up to two points. One point is for timing, when the defender's blockTimingFrames
        /// is at most the game's window; the other is for holding a block direction that fits the
        /// attack. Example: window 5, frames 3, an Up attack and blockHoldVertical -1 give 2,
        /// Perfect; frames 8 with the same hold give 1, Good.
        /// </summary>
        BlockQuality GetBlockQuality(int ctxBlockTiming, int defenderBlockTiming, int defenderBlockVertical, int defenderBlockHorizontal,
            AtkProp.Direction attackDir, Vector2 defenderCenter, Vector2 attackerCenter, int attackerForward)
        {
            const int QUALITY_BASIC = 0;

            int quality = QUALITY_BASIC;
            if (defenderBlockTiming <= ctxBlockTiming)
                ++quality;
            switch (attackDir)
            {
                case AtkProp.Direction.Mid:
                    // +1 when the attacker's center is at a smaller x than the defender's, -1 when
                    // larger, and the attacker's facing on equal x. A horizontal hold scores only
                    // when it is non-zero and differs from this value; for example, attacker x 0
                    // and defender x 4 give 1, so hold -1 scores and hold 1 does not.
                    int hitFromDir = attackerCenter.x == defenderCenter.x ? attackerForward : (attackerCenter.x < defenderCenter.x ? 1 : -1);
                    if (defenderBlockHorizontal != 0)
                    {
                        if (hitFromDir != defenderBlockHorizontal)
                            ++quality;
                    }
                    break;
                // Up attacks score with a negative vertical hold and Down attacks with a positive
                // one. Mid attacks look only at the horizontal hold.
                case AtkProp.Direction.Up:
                    if (defenderBlockVertical < 0)
                        ++quality;
                    break;
                case AtkProp.Direction.Down:
                    if (defenderBlockVertical > 0)
                        ++quality;
                    break;
                default:
                    break;
            }
            return (BlockQuality)quality;
        }

        /// <summary>
        /// Direction-only block test with no timing. ResolveCombatLinear ORs it with the quality
        /// check. It can return true only when at least one hold axis is zero, so a block held on
        /// both axes returns false here; otherwise its direction rules match GetBlockQuality's.
        /// </summary>
        bool WellBlocked(int defenderBlockVertical, int defenderBlockHorizontal, AtkProp.Direction attackDir, Vector2 defenderCenter, Vector2 attackerCenter, int attackerForward)
        {
            if (defenderBlockVertical == 0 || defenderBlockHorizontal == 0)
            {
                switch (attackDir)
                {
                    case AtkProp.Direction.Mid:
                        int hitFromDir = attackerCenter.x == defenderCenter.x ? attackerForward : (attackerCenter.x < defenderCenter.x ? 1 : -1);
                        if (defenderBlockHorizontal != 0)
                        {
                            if (hitFromDir != defenderBlockHorizontal)
                                return true;
                        }
                        break;
                    case AtkProp.Direction.Up:
                        if (defenderBlockVertical != 0)
                        {
                            if (defenderBlockVertical < 0)
                                return true;
                        }
                        break;
                    case AtkProp.Direction.Down:
                        if (defenderBlockVertical != 0)
                        {
                            if (defenderBlockVertical > 0)
                                return true;
                        }
                        break;
                    default:
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Filters a hitbox by where the defender stands relative to the attacker's position and
        /// facing. The defender counts as forward when its x offset has the same sign as the
        /// facing; an offset of exactly 0 counts as positive, so it is in front of a right-facing
        /// attacker (facing &gt; 0) and behind any other. Example: facing 1, attacker x 2, defender
        /// x 5 gives an offset of 3, so Forward is true and Behind is false.
        /// </summary>
        bool CanHitDirection(AtkProp.HitInDirection hitInDirection, float forward_atk, Vector2 pos_atk, Vector2 pos_def)
        {
            if (hitInDirection == AtkProp.HitInDirection.Anywhere)
                return true;
            switch (hitInDirection)
            {
                case AtkProp.HitInDirection.Forward:
                    return ((forward_atk > 0f) == ((pos_def.x - pos_atk.x) >= 0f));
                case AtkProp.HitInDirection.Behind:
                    return !((forward_atk > 0f) == ((pos_def.x - pos_atk.x) >= 0f));
                case AtkProp.HitInDirection.Above:
                    // Above and Below both include an equal y, so a defender at exactly the
                    // attacker's height passes both tests.
                    return ((pos_def.y - pos_atk.y) >= 0f);
                case AtkProp.HitInDirection.Below:
                    return ((pos_def.y - pos_atk.y) <= 0f);
                case AtkProp.HitInDirection.ForwardOrAbove:
                    return (((forward_atk > 0f) == ((pos_def.x - pos_atk.x) >= 0f)) || ((pos_def.y - pos_atk.y) >= 0f));
                case AtkProp.HitInDirection.ForwardOrBelow:
                    return (((forward_atk > 0f) == ((pos_def.x - pos_atk.x) >= 0f)) || ((pos_def.y - pos_atk.y) <= 0f));
                case AtkProp.HitInDirection.BehindOrAbove:
                    return (((forward_atk > 0f) != ((pos_def.x - pos_atk.x) >= 0f)) || ((pos_def.y - pos_atk.y) >= 0f));
                case AtkProp.HitInDirection.BehindOrBelow:
                    return (((forward_atk > 0f) != ((pos_def.x - pos_atk.x) >= 0f)) || ((pos_def.y - pos_atk.y) <= 0f));
                case AtkProp.HitInDirection.ForwardAndAbove:
                    return (((forward_atk > 0f) == ((pos_def.x - pos_atk.x) >= 0f)) && ((pos_def.y - pos_atk.y) >= 0f));
                case AtkProp.HitInDirection.ForwardAndBelow:
                    return (((forward_atk > 0f) == ((pos_def.x - pos_atk.x) >= 0f)) && ((pos_def.y - pos_atk.y) <= 0f));
                case AtkProp.HitInDirection.BehindAndAbove:
                    return (((forward_atk > 0f) != ((pos_def.x - pos_atk.x) >= 0f)) && ((pos_def.y - pos_atk.y) >= 0f));
                case AtkProp.HitInDirection.BehindAndBelow:
                    return (((forward_atk > 0f) != ((pos_def.x - pos_atk.x) >= 0f)) && ((pos_def.y - pos_atk.y) <= 0f));
                // A HitInDirection value not listed here allows the hit.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Takes the attacker's hitboxes in index order and stops at the first active one that
        /// passes the mode, ground and direction filters and touches the hurt set; that hitbox's
        /// best result over all hurtboxes is returned together with the box pair. With checkGrab
        /// true, only Grab hitboxes are tried and GrabbedOnly hurtboxes count; with it false, both
        /// are skipped.
        /// </summary>
        ATKHIT AttackOnHurtSet(GameAgentAttack atk, GameAgentHurtset hrt, bool hrt_invincible, int atkc, int hrtc, out HitBox hitting, out HurtBox gotHit, out int hitboxnum, float dir_atk, Vector2 pos_atk, Vector2 pos_def,
            bool defenderOnGround = true, bool checkGrab = false, int defenderGrabLevel = 0, AtkProp.GrabType defenderGrabType = AtkProp.GrabType.None)
        {
            hitting = null;
            gotHit = null;
            hitboxnum = -1;

            if (atk == null || hrt == null)
                return ATKHIT.NOHIT;
            //The ultimate check!
            if (!atk.Bbox.Intersects(hrt.Bbox))
                return ATKHIT.NOHIT;

            for (int i = 0; i < atkc; i++)
            {
                HitBox hb = atk.GetHitBox(i);
                if (hb.activeHit)
                {
                    if(checkGrab && hb.prop.type != AtkProp.AtkType.Grab)
                        continue;
                    if(!checkGrab && hb.prop.type == AtkProp.AtkType.Grab)
                        continue;
                    
                    //NOTE: Yes we have both HITOPPONENT in attack and HURTTYPE in hurtbox...
                    if(hb.prop.hitOpponent == AtkProp.Hit.Airborne && defenderOnGround)
                        continue;
                    if(hb.prop.hitOpponent == AtkProp.Hit.Grounded && !defenderOnGround)
                        continue;
                    
                    if(!CanHitDirection(hb.prop.hitInDirection, dir_atk, pos_atk, pos_def))
                        continue;

                    // bestOutcome restarts for each hitbox. A hitbox that touches nothing lets the
                    // next hitbox be tried.
                    ATKHIT bestOutcome = ATKHIT.NOHIT;
                    for (int j = 0; j < hrtc; j++)
                    {
                        // Once INVINCIBLE is reached the hurtbox scan stops. Armor and
                        // invincibility results use continue so that a later hurtbox can still
                        // raise the outcome.
                        if(bestOutcome == ATKHIT.INVINCIBLE)
                            break;
                        
                        HurtBox hurt = hrt.GetHurtBox(j);

                        if (hurt.type == HurtBox.HurtType.Intangible)
                            continue;
                        
                        if(!checkGrab && hurt.type == HurtBox.HurtType.GrabbedOnly)
                            continue;
                        
                        if (!hb.cb.Bbox.Intersects(hurt.cb.Bbox))
                            continue;
                        if (!hb.cb.Intersect(hurt.cb))
                            continue;
                        //by now, it's sure that there is a collision!
                        if (checkGrab && (hb.prop.grablevel < defenderGrabLevel || (defenderGrabType & hb.prop.grab) == 0))
                        {//then armor works
                            bestOutcome = ATKHIT.GRABARMORED;
                            hitting = hb;
                            gotHit = hurt;
                            hitboxnum = i;
                            continue;
                        }
                        // Whole-agent invincibility turns any contact into INVINCIBLE. AddHit and
                        // AddHurt then record the hurt type as Invincible, even though the touched
                        // box is an ordinary hurtbox.
                        if (hrt_invincible)
                        {
                            bestOutcome = ATKHIT.INVINCIBLE;
                            hitting = hb;
                            gotHit = hurt;
                            hitboxnum = i;
                            continue;
                        }
                        switch (hurt.type)
                        {
                            // Normal and GrabbedOnly fill only an empty result, Block replaces
                            // Normal, and an Invincible hurtbox replaces anything. Example:
                            // hurtboxes Normal then Block give BLOCK, and Block then Normal also
                            // give BLOCK.
                            case HurtBox.HurtType.Normal:
                            case HurtBox.HurtType.GrabbedOnly:
                                if (bestOutcome >= ATKHIT.NORMAL)
                                    continue;
                                bestOutcome = ATKHIT.NORMAL;
                                hitting = hb;
                                gotHit = hurt;
                                hitboxnum = i;
                                break;
                            case HurtBox.HurtType.Block:
                                if (bestOutcome >= ATKHIT.BLOCK)
                                    continue;
                                bestOutcome = ATKHIT.BLOCK;
                                hitting = hb;
                                gotHit = hurt;
                                hitboxnum = i;
                                break;
                            case HurtBox.HurtType.Invincible:
                                bestOutcome = ATKHIT.INVINCIBLE;
                                hitting = hb;
                                gotHit = hurt;
                                hitboxnum = i;
                                break;
                            case HurtBox.HurtType.Intangible:
                            default:
                                break;
                        }
                    }
                    if (bestOutcome > ATKHIT.NOHIT)
                        return bestOutcome;
                }
            }
            return ATKHIT.NOHIT;
        }

        /// <summary>
        /// Grab against an attack: like the grab mode of AttackOnHurtSet, but the targets are the
        /// defender's non-Grab hitboxes instead of its hurtboxes. Any contact that passes the armor
        /// and invincibility checks yields NORMAL; later contacts overwrite earlier ones, except
        /// that INVINCIBLE ends the scan.
        /// </summary>
        ATKHIT AttackGrabsAttack(GameAgentAttack atk, GameAgentAttack def, bool def_invincible, int atkc, int defc, out HitBox hitting, out HitBox gotHit, out int hitboxnum, float dir_atk, Vector2 pos_atk, Vector2 pos_def, 
            bool defenderOnGround = true, int defenderGrabLevel = 0, AtkProp.GrabType defenderGrabType = AtkProp.GrabType.None)
        {
            hitting = null;
            gotHit = null;
            hitboxnum = -1;

            if (atk == null || def == null)
                return ATKHIT.NOHIT;
            //The ultimate check!
            if (!atk.Bbox.Intersects(def.Bbox))
                return ATKHIT.NOHIT;

            for (int i = 0; i < atkc; i++)
            {
                HitBox hb = atk.GetHitBox(i);
                // Only active Grab hitboxes of the attacker are considered.
                if(hb.activeHit == false)
                    continue;
                if (hb.prop.type != AtkProp.AtkType.Grab)
                    continue;

                //NOTE: Yes we have both HITOPPONENT in attack and HURTTYPE in hurtbox...
                if(hb.prop.hitOpponent == AtkProp.Hit.Airborne && defenderOnGround)
                        continue;
                if(hb.prop.hitOpponent == AtkProp.Hit.Grounded && !defenderOnGround)
                        continue;

                if(!CanHitDirection(hb.prop.hitInDirection, dir_atk, pos_atk, pos_def))
                    continue;

                ATKHIT bestOutcome = ATKHIT.NOHIT;
                for (int j = 0; j < defc; j++)
                {
                    if(bestOutcome == ATKHIT.INVINCIBLE)
                        break;
                    HitBox def_grab = def.GetHitBox(j);
                    if (def_grab.prop.type == AtkProp.AtkType.Grab)
                        continue;
                    if (!hb.cb.Bbox.Intersects(def_grab.cb.Bbox))
                        continue;
                    if (!hb.cb.Intersect(def_grab.cb))
                        continue;
                    //by now, it's sure that there is a collision!
                    if (hb.prop.grablevel < defenderGrabLevel || (defenderGrabType & hb.prop.grab) == 0)
                    {
                        bestOutcome = ATKHIT.GRABARMORED;
                        hitting = hb;
                        gotHit = def_grab;
                        hitboxnum = i;
                        continue;
                    }
                    if (def_invincible)
                    {
                        bestOutcome = ATKHIT.INVINCIBLE;
                        hitting = hb;
                        gotHit = def_grab;
                        hitboxnum = i;
                        continue;
                    }
                    bestOutcome = ATKHIT.NORMAL;
                    hitting = hb;
                    gotHit = def_grab;
                    hitboxnum = i;
                }

                if (bestOutcome > ATKHIT.NOHIT)
                    return bestOutcome;
            }
            return ATKHIT.NOHIT;
        }

        /// <summary>
        /// Builds one HitInWorld record from both snapshots and the hitbox's properties.
        /// hitPosition is taken on the hurtbox's radius, and vFromAtkToHrt is hrtguapos minus
        /// atkguapos; with agent positions passed, an attacker at (1,0) and a target at (4,2) give
        /// (3,2).
        /// </summary>
        void AddHit(List<CombatFate.HitInWorld> hurts, 
            ATKHIT atkresult, bool wellBlocked, bool perfectBlocked, 
            HitBox hb, HurtBox hrt, Vector2 atkguapos, Vector2 hrtguapos, float atkdir, ref CombatData attacker, ref CombatData hurt)
        {
            CombatFate.HitInWorld hiw = new CombatFate.HitInWorld();
            hiw.attackerTeam = attacker.attackTeam;
            hiw.attackerGameTeam = attacker.gameTeam;
            hiw.attackerCombatIndex = attacker.combatIndex;
            hiw.attackerPlayerIndex = attacker.playerIndex;
            hiw.hurtTeam = hurt.defendTeam;
            hiw.hurtCombatIndex = hurt.combatIndex;
            hiw.hurtPlayerIndex = hurt.playerIndex;
            hiw.prop.CopyFrom(hb.prop);
            // Invincibility from the agent flag has no Invincible hurtbox behind it, so the type
            // is set here. In every other case the touched hurtbox's own type, such as Block, is
            // kept.
            hiw.hrtType = atkresult == ATKHIT.INVINCIBLE ? HurtBox.HurtType.Invincible : hrt.type;
            hiw.hrtWellBlocked = wellBlocked;
            hiw.hrtPerfectBlocked = perfectBlocked;
            hiw.hrtLaunchArmor = hrt.TotalArmor;
            hiw.hrtKnockbackArmor = hrt.knockbackarmor;
            hiw.hitPosition = hb.cb.IntersectPointAccurateOnRadius(hrt.cb,hrt.cb.Radius);
            hiw.vFromAtkToHrt = hrtguapos - atkguapos;
            hiw.atkDirection = atkdir;
            hiw.atkPosition = attacker.position;
            hiw.atkVelocity = attacker.velocity;
            hiw.atkCenter = attacker.center;
            hiw.hrtPosition = hurt.position;
            hiw.hrtCenter = hurt.center;
            hiw.hrtGrounded = hurt.grounded;
            hiw.hrtDamage = hurt.damage;
            hiw.hrtWeight = hurt.weight;
            hiw.atkIsProjectile = attacker.isProjectile;
            hiw.atkLevelOfProjectile = attacker.projectileLevel;
            hiw.hrtIsProjectile = hurt.isProjectile;
            hiw.hrtLevelOfProjectile = hurt.projectileLevel;
            hiw.hb_index = hb.index;
            hiw.hrt_index = hrt.index;
            hiw.spAttacker = attacker.specialCase;
            hiw.spHurt = hurt.specialCase;
            hurts.Add(hiw);
        }

        /// <summary>
        /// Fills the same fields in the same way as AddHit. ResolveCombatLinear puts this record in
        /// the target's hurt list, so attacker and target each hold a matching description of one
        /// contact.
        /// </summary>
        void AddHurt(List<CombatFate.HitInWorld> hurts, 
            ATKHIT atkresult, bool wellBlocked, bool perfectBlocked, 
            HitBox hb, HurtBox hrt, Vector2 atkguapos, Vector2 hrtguapos, float atkdir, ref CombatData attacker, ref CombatData hurt)
        {
            CombatFate.HitInWorld hiw = new CombatFate.HitInWorld();
            hiw.attackerTeam = attacker.attackTeam;
            hiw.attackerGameTeam = attacker.gameTeam;
            hiw.attackerCombatIndex = attacker.combatIndex;
            hiw.attackerPlayerIndex = attacker.playerIndex;
            hiw.hurtTeam = hurt.defendTeam;
            hiw.hurtCombatIndex = hurt.combatIndex;
            hiw.hurtPlayerIndex = hurt.playerIndex;
            hiw.prop.CopyFrom(hb.prop);
            hiw.hrtType = atkresult == ATKHIT.INVINCIBLE ? HurtBox.HurtType.Invincible : hrt.type;
            hiw.hrtWellBlocked = wellBlocked;
            hiw.hrtPerfectBlocked = perfectBlocked;
            hiw.hrtLaunchArmor = hrt.TotalArmor;
            hiw.hrtKnockbackArmor = hrt.knockbackarmor;
            hiw.hitPosition = hb.cb.IntersectPointAccurateOnRadius(hrt.cb,hrt.cb.Radius);
            hiw.vFromAtkToHrt = hrtguapos - atkguapos;
            hiw.atkDirection = atkdir;
            hiw.atkPosition = attacker.position;
            hiw.atkVelocity = attacker.velocity;
            hiw.atkCenter = attacker.center;
            hiw.hrtPosition = hurt.position;
            hiw.hrtCenter = hurt.center;
            hiw.hrtGrounded = hurt.grounded;
            hiw.hrtDamage = hurt.damage;
            hiw.hrtWeight = hurt.weight;
            hiw.atkIsProjectile = attacker.isProjectile;
            hiw.atkLevelOfProjectile = attacker.projectileLevel;
            hiw.hrtIsProjectile = hurt.isProjectile;
            hiw.hrtLevelOfProjectile = hurt.projectileLevel;
            hiw.hb_index = hb.index;
            hiw.hrt_index = hrt.index;
            hiw.spAttacker = attacker.specialCase;
            hiw.spHurt = hurt.specialCase;
            hurts.Add(hiw);
        }

        /// <summary>
        /// One frame of combat between up to 64 agents: attack against attack (clangs, rebounds,
        /// redirects), grabs, then every enemy hitbox against every hurt set. Each result goes into
        /// the agents' fates, delivered by CombatFate.FinishFates; a hit target is ignored by that
        /// attack until its ignore timer runs out.
        /// </summary>
        public void ResolveCombatLinear(GameAgent[] agents, GameInstance context)
        {
            // Every GetFate, ReturnFate and AddResult call below falls between this BeginFates and
            // the FinishFates call at the end.
            var fates = context.fates;
            fates.BeginFates();
            // Grab candidates from the previous frame are dropped before new ones are collected.
            potentialGrabs.Clear();
            // Slots from n to 63 keep data from earlier frames and are not read this frame.
            int n = Math.Min(agents.Length, combatData.Length);
            for (int i = 0; i < n; i++)
                FillCombatData(agents[i], i, ref combatData[i]);

            // Attack against attack, from each side in turn: the outcome is read from the first
            // agent's hitboxes, so each agent gets the result of its own attack. An attack that
            // clashed lands no hit this frame (combatGeneralUseful marks it spent).
            for (int f = 0; f < n; f++)
            {
                ref CombatData cf = ref combatData[f];
                // Reset for every processed slot before the skip test, because the hit pass reads
                // this flag for every slot.
                combatGeneralUseful[f] = false;
                // Only the first side needs an interacting hitbox. The other side just needs some
                // hitboxes.
                if (!cf.hasAttack || cf.hitboxCount == 0 || !cf.hasInteractingHitbox)
                    continue;
                for (int i = 0; i < n; i++)
                {
                    ref CombatData ci = ref combatData[i];
                    // Ignores is checked with the opponent's contextOrder, so an opponent this
                    // attack has already dealt with is skipped.
                    if (i == f || !ci.hasAttack || ci.hitboxCount == 0 || !GameRules.EnemyTeams(cf.attackTeam, ci.defendTeam)
                        || cf.atk.Ignores(ci.contextOrder))
                        continue;
                    Vector3 pt;
                    bool did, rev;
                    AtkProp.Direction redir;
                    // Projectile agents use the looser projectile table, described at
                    // AttackInteractionProjectile.
                    var res = cf.isProjectile
                        ? AttackInteractionProjectile(cf.atk, ci.atk, cf.hitboxCount, ci.hitboxCount, cf.projectileLevel, ci.projectileLevel, out pt, out did, out redir, out rev)
                        : AttackInteraction(cf.atk, ci.atk, cf.hitboxCount, ci.hitboxCount, cf.projectileLevel, ci.projectileLevel, out pt, out did, out redir, out rev);
                    CombatFate.EndResult r = CombatFate.EndResult.Nothing;
                    int fx = -1, sfx = -1;
                    switch (res)
                    {
                        // continue skips ReadyIgnore, so a pair that does not interact is tested
                        // again next frame.
                        case ATKINTERACT.NO_INTERACTION: continue;
                        case ATKINTERACT.CLANG: r = CombatFate.EndResult.Clang; fx = clangFX; sfx = clangSFX; break;
                        case ATKINTERACT.CLANGPOWER: r = CombatFate.EndResult.Clang; fx = powerClangFX; sfx = powerClangSFX; break;
                        case ATKINTERACT.REBOUND: r = CombatFate.EndResult.Rebound; fx = reboundFX; sfx = reboundSFX; break;
                        // IGNORE_OPPONENT and DESTROYED set no effect or sound, so fx and sfx stay
                        // -1.
                        case ATKINTERACT.IGNORE_OPPONENT: r = CombatFate.EndResult.IgnoreOpponent; break;
                        case ATKINTERACT.REDIRECT: r = CombatFate.EndResult.Redirected; sfx = redirectSFX; break;
                        case ATKINTERACT.SPINOUT: r = CombatFate.EndResult.Spinout; fx = spinoutFX; sfx = spinoutSFX; break;
                        case ATKINTERACT.STUN: r = CombatFate.EndResult.Stun; fx = stunFX; sfx = stunSFX; break;
                        // STUNTURN sets two result flags at once.
                        case ATKINTERACT.STUNTURN: r = CombatFate.EndResult.Stun | CombatFate.EndResult.Turn; fx = stunTurnFX; sfx = stunTurnSFX; break;
                        case ATKINTERACT.DESTROYED: r = CombatFate.EndResult.Destroyed; break;
                    }
                    // Only the first agent's fate receives the result. The other agent gets the
                    // outcome of its own attack when the outer loop reaches it.
                    AddResult(fates, cf.agent, r);
                    // Readied for every interaction, IGNORE_OPPONENT included, using the
                    // opponent's contextOrder.
                    cf.atk.ReadyIgnore(ci.contextOrder);
                    // The flag is ORed, so one real clash anywhere this frame marks the attack as
                    // spent. A frame with only IGNORE_OPPONENT results leaves the attack free to
                    // hit in the next pass.
                    combatGeneralUseful[f] |= res != ATKINTERACT.IGNORE_OPPONENT;
                    // The effect spawns at the contact point from the interaction scan, and the
                    // sound is played with context.NextFrameIndex.
                    if (fx >= 0)
                        context.fx.SpawnFX(fx, pt, Vector3.forward);
                    if (sfx >= 0)
                        context.sfxhandler.PlaySFX(sfx, context.NextFrameIndex);
                }
            }

            for (int a = 0; a < n; a++)
            {
                ref CombatData ca = ref combatData[a];
                // Attacks marked in the clash pass sit out the whole hit pass, grabs included.
                if (!ca.hasAttack || ca.hitboxCount == 0 || combatGeneralUseful[a])
                    continue;
                for (int d = 0; d < n; d++)
                {
                    ref CombatData cd = ref combatData[d];
                    // The target must have a hurt set with boxes. The same directional team test
                    // and Ignores test as in the clash pass apply.
                    if (a == d || !cd.hasHurtset || cd.hurtboxCount == 0 || !GameRules.EnemyTeams(ca.attackTeam, cd.defendTeam)
                        || ca.atk.Ignores(cd.contextOrder))
                        continue;
                    HitBox hb;
                    HurtBox hurt;
                    int hbnum;
                    // A grab is tried first. The attack needs a grabbing hitbox, and the target
                    // must accept grabs, have grabInvulnerability <= 0 and not already be in a
                    // grab. Only NORMAL counts, so GRABARMORED or INVINCIBLE falls through to the
                    // ordinary hit test below.
                    if (ca.atk.HasGrabbingHitbox() && cd.getGrabbed && cd.grabInvulnerability <= 0 && !context.grabindex.InGrab(cd.contextOrder)
                        && AttackOnHurtSet(ca.atk, cd.hrt, cd.invincible, ca.hitboxCount, cd.hurtboxCount, out hb, out hurt, out hbnum, ca.direction,
                            ca.position, cd.position, cd.grounded, true, 0, cd.grabType) == ATKHIT.NORMAL)
                    {
                        int pg;
                        // A defender already claimed by a lower slot keeps that claim. Either way
                        // this pair gets no ordinary hit and no ReadyIgnore this frame.
                        if (!TryGetPotentialGrab(d, out pg))
                            potentialGrabs.Add(new PotentialGrab { grabbing = a, grabbed = d });
                        continue;
                    }
                    // Ordinary hit test with checkGrab false, so Grab hitboxes and GrabbedOnly
                    // hurtboxes are ignored.
                    var hit = AttackOnHurtSet(ca.atk, cd.hrt, cd.invincible, ca.hitboxCount, cd.hurtboxCount, out hb, out hurt, out hbnum, ca.direction,
                        ca.position, cd.position, cd.grounded);
                    // No contact means no fate entry and no ReadyIgnore, so the pair is tested
                    // again next frame.
                    if (hit == ATKHIT.NOHIT || hit == ATKHIT.GRABARMORED)
                        continue;
                    bool well = false, perfect = false;
                    if (hit == ATKHIT.BLOCK)
                    {
                        // The attacker's ForwardDir is cast to int for the equal-x tiebreak; for
                        // example, 1.0 becomes 1.
                        var q = GetBlockQuality(context.gpSettings.blockTimingWindow, cd.blockTimingFrames, cd.blockHoldVertical, cd.blockHoldHorizontal,
                            hb.prop.dir, cd.center, ca.center, (int)ca.direction);
                        // well is true for Good or Perfect quality, or when WellBlocked's
                        // direction test passes. perfect needs both timing and direction.
                        well = q >= BlockQuality.Good || WellBlocked(cd.blockHoldVertical, cd.blockHoldHorizontal, hb.prop.dir, cd.center, ca.center, (int)ca.direction);
                        perfect = q == BlockQuality.Perfect;
                        // Effect priority is perfect, then well, then basic, each skipped if its
                        // id is negative.
                        int bfx = perfect ? perfectBlockFX : well ? wellBlockFX : blockFX;
                        if (bfx >= 0)
                            context.fx.SpawnFX(bfx, hb.cb.IntersectPointAccurateOnRadius(hurt.cb, hurt.cb.Radius), Vector3.forward);
                    }
                    else if (hit == ATKHIT.INVINCIBLE)
                    {
                        // Invincible contacts get both an effect and a sound, while blocks get
                        // only an effect.
                        if (invincibleFX >= 0)
                            context.fx.SpawnFX(invincibleFX, hb.cb.IntersectPointAccurateOnRadius(hurt.cb, hurt.cb.Radius), Vector3.forward);
                        if (invincibleSFX >= 0)
                            context.sfxhandler.PlaySFX(invincibleSFX, context.NextFrameIndex);
                    }
                    int fa, fd;
                    // Each fate is fetched, changed and handed back with ReturnFate under the same
                    // index, the same pattern AddResult uses.
                    var atkFate = fates.GetFate(ca.agent, out fa);
                    AddHit(atkFate.hitlist, hit, well, perfect, hb, hurt, ca.position, cd.position, ca.direction, ref ca, ref cd);
                    // Attacker is set on the attacker's fate and Hit on the target's. Both are
                    // ORed into whatever clash or grab results the same frame adds.
                    atkFate.result |= CombatFate.EndResult.Attacker;
                    fates.ReturnFate(atkFate, fa);
                    var hrtFate = fates.GetFate(cd.agent, out fd);
                    AddHurt(hrtFate.hurtlist, hit, well, perfect, hb, hurt, ca.position, cd.position, ca.direction, ref ca, ref cd);
                    hrtFate.result |= CombatFate.EndResult.Hit;
                    fates.ReturnFate(hrtFate, fd);
                    // The target is readied for ignoring only after a real hit, block or
                    // invincible contact.
                    ca.atk.ReadyIgnore(cd.contextOrder);
                }
            }

            // Runs after the hit pass, in the order the candidates were found. A pair is skipped
            // when either side is already in a grab.
            foreach (var g in potentialGrabs)
            {
                ref CombatData grabbing = ref combatData[g.grabbing];
                ref CombatData grabbed = ref combatData[g.grabbed];
                if (context.grabindex.InGrab(grabbing.contextOrder) || context.grabindex.InGrab(grabbed.contextOrder))
                    continue;
                // Registered by contextOrder, the same key InGrab checks above and in the hit
                // pass.
                context.grabindex.RegisterGrab(grabbing.contextOrder, grabbed.contextOrder);
                AddResult(fates, grabbing.agent, CombatFate.EndResult.Grabbing);
                AddResult(fates, grabbed.agent, CombatFate.EndResult.Grabbed);
                // The grabbed target is readied for ignoring by the grabber's attack, the same way
                // a landed hit is.
                grabbing.atk.ReadyIgnore(grabbed.contextOrder);
            }

            // EffectIgnore is called once per attacking agent, after every ReadyIgnore call of the
            // frame.
            for (int i = 0; i < n; i++)
            {
                if (combatData[i].hasAttack)
                    combatData[i].atk.EffectIgnore();
            }
            fates.FinishFates();
        }

        /// <summary>
        /// Result Nothing returns early, so no fate is fetched for an agent with no outcome.
        /// Otherwise the flag is ORed in, so several results in one frame accumulate; for example,
        /// Clang followed by Grabbing leaves Clang|Grabbing.
        /// </summary>
        static void AddResult(CombatFate fates, GameAgent ga, CombatFate.EndResult r)
        {
            if (r == CombatFate.EndResult.Nothing)
                return;
            int index;
            var fate = fates.GetFate(ga, out index);
            fate.result |= r;
            fates.ReturnFate(fate, index);
        }

        /// <summary>
        /// Copies one agent into its slot. Combat, attack, hurt set and movement components are
        /// each optional, and a missing one leaves neutral values (false, 0, -1 block timing, zero
        /// velocity), so the passes test flags and counts instead of null references.
        /// </summary>
        static void FillCombatData(GameAgent ga, int index, ref CombatData cd)
        {
            cd.agent = ga;
            cd.contextOrder = ga.addedToContextOrder;
            cd.combatIndex = index;
            cd.gameTeam = ga.gameteam;
            cd.attackTeam = ga.attackteam;
            cd.defendTeam = ga.defendteam;
            cd.playerIndex = ga.playerIndex;
            cd.isPlayer = ga.IsPlayerCharacter;
            cd.isItem = ga.TryGetItemInfo(out _);
            cd.position = ga.GetPosition();
            cd.center = ga.GetCenter();
            cd.direction = ga.ForwardDir;
            cd.grounded = ga.Grounded;
            GameAgentMovement move;
            cd.velocity = ga.TryGetMovement(out move) ? move.moveVel : Vector2.zero;
            // hasCombat guards every following read from cmb; when the lookup fails, cmb is not
            // dereferenced.
            cd.hasCombat = ga.TryGetCombat(out cd.cmb);
            cd.isProjectile = cd.hasCombat && cd.cmb.IsProjectile;
            cd.projectileLevel = cd.hasCombat ? cd.cmb.projectilelevel : 0;
            cd.invincible = cd.hasCombat && cd.cmb.Invincible;
            cd.getGrabbed = cd.hasCombat && cd.cmb.liveconfig.getgrabbed;
            cd.grabInvulnerability = cd.hasCombat ? cd.cmb.liveconfig.grabinvulnerability : 0;
            // Every agent gets the same grab-type mask, whatever its components.
            cd.grabType = AtkProp.GrabType.Normal | AtkProp.GrabType.Command | AtkProp.GrabType.Forced;
            cd.blockTimingFrames = cd.hasCombat ? cd.cmb.blockTimingFrames : -1;
            cd.blockHoldVertical = cd.hasCombat ? cd.cmb.liveconfig.blockHoldVertical : 0;
            cd.blockHoldHorizontal = cd.hasCombat ? cd.cmb.liveconfig.blockHoldHorizontal : 0;
            cd.damage = cd.hasCombat ? cd.cmb.DamageTaken : 0f;
            cd.weight = ga.Weight;
            // hasAttack guards every use of atk, both in the passes and in the final EffectIgnore
            // loop.
            cd.hasAttack = ga.TryGetAttack(out cd.atk);
            cd.hitboxCount = cd.hasAttack ? cd.atk.HitBoxCount : 0;
            // hasInteractingHitbox is what lets this agent start a clash in the first pass.
            cd.hasInteractingHitbox = cd.hasAttack && cd.atk.HasInteractingHitbox();
            cd.hasHurtset = ga.TryGetHurtset(out cd.hrt);
            cd.hurtboxCount = cd.hasHurtset ? cd.hrt.HurtBoxCount : 0;
        }
    }
}
