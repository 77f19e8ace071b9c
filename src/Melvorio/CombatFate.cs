/*
 * Keeps one reusable Fate slot per agent for a frame of combat. BeginFates clears the slots but
 * keeps them allocated. GetFate hands out a slot for an agent, the same one if asked again, and
 * ReturnFate writes the changed copy back. FinishFates sends each agent with any result flag a
 * combat message built from its flags and its hit and hurt lists. Fate is a struct, so changes to
 * result or combatmessage are lost unless returned, while list contents are shared by reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Collects, per agent, the combat results of a frame together with the hits and hurts involved,
    /// and sends each agent its combat message when the frame's fates are finished
    /// </summary>
    public class CombatFate
    {
        [Flags]
        public enum EndResult { Nothing = 0, Attacker = (1 << 0), Clang = (1 << 1), Rebound = (1 << 2), Redirected = (1 << 3), Hit = (1 << 4), Launched = (1 << 5), Grabbing = (1 << 6), Grabbed = (1 << 7), IgnoreOpponent = (1 << 8), Spinout = (1 << 9), Stun = (1 << 10), Turn = (1 << 11), Destroyed = (1 << 12), Tossed = (1 << 13), Any = (1 << 14) - 1 };

        public class HitInWorld
        {
            public enum SpecialCase
            {
                None
            }

            public int attackerTeam = -1;
            public int hurtTeam = -1;
            public int attackerGameTeam;

            public int attackerCombatIndex = -1;
            public int hurtCombatIndex = -1;

            public int attackerPlayerIndex = -1;
            public int hurtPlayerIndex = -1;

            public Vector3 hitPosition = Vector3.zero;

            public Vector2 vFromAtkToHrt = Vector2.zero;
            public Vector2 atkVelocity = Vector2.zero;
            public Vector2 atkPosition = Vector2.zero;
            public Vector2 atkCenter = Vector2.zero;
            public float atkDirection;
            public AtkProp prop = new AtkProp();
            public bool hrtWellBlocked;
            public bool hrtPerfectBlocked;
            public Vector2 hrtPosition = Vector2.zero;
            public Vector2 hrtCenter = Vector2.zero;
            public int hrtLaunchArmor;
            public int hrtKnockbackArmor;
            public bool hrtGrounded;
            public HurtBox.HurtType hrtType = HurtBox.HurtType.Intangible;
            public float hrtDamage;
            public float hrtWeight;

            public bool atkIsProjectile;
            public bool hrtIsProjectile;

            public int atkLevelOfProjectile = -1;
            public int hrtLevelOfProjectile = -1;

            public SpecialCase spAttacker;
            public SpecialCase spHurt;

            public int hb_index;
            public HurtBox hrt;
            public int hrt_index;
        }

        public struct Fate
        {
            public GameAgent ga;
            public EndResult result;
            public List<HitInWorld> hurtlist;
            public List<HitInWorld> hitlist;
            public GameAgentCombat.CombatMessage combatmessage;

            public Fate(GameAgent g)
            {
                this.ga = g;
                result = EndResult.Nothing;
                hurtlist = new List<HitInWorld>(4);
                hitlist = new List<HitInWorld>(4);
                combatmessage = new GameAgentCombat.CombatMessage();
            }

            public void Clear()
            {
                this.ga = null;
                result = EndResult.Nothing;
                hurtlist.Clear();
                hitlist.Clear();
                combatmessage = new GameAgentCombat.CombatMessage();
            }
        }

        private List<Fate> fateList = new List<Fate>();
        private Dictionary<GameAgent, int> fateLookup = new Dictionary<GameAgent, int>();
        private int usedFates = 0;
        /// <summary>
        /// A slot reused from an earlier frame comes back as a copy whose agent is set only on that
        /// copy. The stored entry keeps a null agent, which FinishFates skips, until ReturnFate
        /// writes the copy back. New slots are added with the agent already in them.
        /// </summary>
        public Fate GetFate(GameAgent ga, out int index)
        {
            int existingkey;
            if (fateLookup.TryGetValue(ga, out existingkey))
            {
                index = existingkey;
                return fateList[existingkey];
            }
            Fate ret;
            if (usedFates >= fateList.Count)
            {
                ret = new Fate(ga);
                fateList.Add(ret);
            }
            else
            {
                ret = fateList[usedFates];
            }
            ret.ga = ga;
            index = usedFates;
            fateLookup[ga] = index;
            usedFates++;
            return ret;
        }
        public void ReturnFate(Fate f, int index)
        {
            // Indexes outside the slots handed out this frame are ignored.
            if (index >= 0 && index < usedFates)
            {
                fateList[index] = f;
            }
        }
        /// <summary>
        /// Drops every slot, whereas BeginFates keeps them and their list capacity for reuse.
        /// </summary>
        public void ClearFates()
        {
            fateList.Clear();
            fateLookup.Clear();
            usedFates = 0;
        }
        public void BeginFates()
        {
            for (int i = 0, icount = fateList.Count; i < icount; i++)
            {
                var f = fateList[i];
                f.Clear();
                fateList[i] = f;
            }
            fateLookup.Clear();
            usedFates = 0;
        }
        public void FinishFates()
        {
            // Only the first usedFates slots belong to this frame.
            for (int i = 0, icount = fateList.Count; i < icount && i < usedFates; i++)
            {
                var f = fateList[i];
                if (f.ga != null)
                {
                    if ((f.result & EndResult.Any) > 0)
                    {
                        var c = f.combatmessage;
                        c.result = f.result;
                        // The message shares the fate's lists rather than copying them, and
                        // BeginFates clears those lists on the next frame.
                        c.hitlist = f.hitlist;
                        c.hits = f.hitlist.Count;
                        c.hurtlist = f.hurtlist;
                        c.hurts = f.hurtlist.Count;
                        f.ga.CombatMessageAgent(c);
                    }
                }
            }
        }
    }
}
