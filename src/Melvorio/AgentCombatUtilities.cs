/*
 * Combines the hits an agent took in one step into a single HurtResult. SumHurts walks the list
 * and skips nulls. It passes each hit to SubHIW, which records last-hit details and routes the hit
 * by hurtbox type to SubHIWBlock or SubHIWNormal. Both of those add into the same shared
 * HurtResult: they take maxima for lag, stun and distance, and sum damage and counts. Once every
 * hit is in, the summed send direction is divided by the number of knockback and block hits to
 * give their mean.
 */
using System.Collections.Generic;
using static Melvorio.CombatFate;

using UnityEngine;

namespace Melvorio
{
	public class AgentCombatUtilities
	{
		/// <summary>
		/// Accumulator that SubHIW fills across all hits of one SumHurts call. Fields start at
		/// zero, false or None. The two attacker ids start at -1, so any id of 0 or more wins the
		/// max comparison.
		/// </summary>
		public class HurtResult
		{
			public int hitByGameTeam;
			public int hitByTeam = -1;
			public int hitByPlayerIndex = -1;
			public int kbhits;
			public int blockhits;
			public int goldshieldhits;
			public int killhits;

			public float hurtdamage;
			public float hitlag;
			public float hitstun;
			public float knockbackDist;

			public Vector2 sendDir = Vector2.zero;

			public bool launch;
			public AtkProp.AtkType lastHitType;
			public AtkProp.Direction lastHitDir;
			public bool lastHitForceJabReset;
			public float lastHitForward;

			public AtkProp.DIType di_type = AtkProp.DIType.None;
			public float di_in;
			public float di_out;
			public bool replacedir;

			public bool directionalfx;
		}

		/// <summary>
		/// Object-list overload that ignores entries which are not HitInWorld, including nulls. A
		/// null list returns a fresh HurtResult that holds no hits.
		/// </summary>
		public static HurtResult SumHurts(List<object> hurtlist, GameInstance context)
		{
			HurtResult hr = new HurtResult();
			if (hurtlist == null)
			{
				return hr;
			}

			foreach (object ob in hurtlist)
			{
				if (ob is CombatFate.HitInWorld hiw)
					SubHIW(hiw, hr, context);
			}

			// Turns the sum of unit directions into their mean. For example, hits at (1,0) and
			// (0,1) give (0.5,0.5). The guard avoids dividing by zero when no hit landed, blocked
			// or got past armor.
			if(hr.kbhits > 0 || hr.blockhits>0)
            {
				hr.sendDir = hr.sendDir / (hr.kbhits + hr.blockhits);
            }

			return hr;
		}

		/// <summary>
		/// Typed overload with the same behaviour; null entries are skipped.
		/// </summary>
		public static HurtResult SumHurts(List<CombatFate.HitInWorld> hurtlist, GameInstance context)
		{
			HurtResult hr = new HurtResult();
			if (hurtlist == null)
			{
				return hr;
			}

			foreach (CombatFate.HitInWorld hiw in hurtlist)
			{
				if (hiw != null)
					SubHIW(hiw, hr, context);
			}

			if (hr.kbhits > 0 || hr.blockhits > 0)
			{
				hr.sendDir = hr.sendDir / (hr.kbhits + hr.blockhits);
			}

			return hr;
		}

		/// <summary>
		/// The last-hit fields and the game team are overwritten by whichever hit comes last, even
		/// an intangible one. Team and player index keep the largest value seen. The jab-reset and
		/// directional-fx flags stay set once any hit sets them.
		/// </summary>
		private static void SubHIW(CombatFate.HitInWorld hiw, HurtResult hr, GameInstance context)
		{
			hr.lastHitType = hiw.prop.type;
			hr. lastHitDir = hiw.prop.dir;
			hr.lastHitForward = hiw.atkDirection;
			hr.hitByGameTeam = hiw.attackerGameTeam;

			if (hiw.prop.forcejabreset)
				hr.lastHitForceJabReset = true;

			if (hiw.attackerTeam > hr.hitByTeam)
				hr.hitByTeam = hiw.attackerTeam;

			if (hiw.attackerPlayerIndex > hr.hitByPlayerIndex)
				hr.hitByPlayerIndex = hiw.attackerPlayerIndex;
			
			if (hiw.prop.directionalfx)
				hr.directionalfx = true;

			// Invincible hurtboxes count the hit as normal only when the attack pierces
			// invincibility; otherwise it is dropped. Block hurtboxes block unless the attack is
			// unblockable. Intangible and unknown types add nothing beyond the fields set above.
			switch (hiw.hrtType)
			{
				case HurtBox.HurtType.Invincible:
					if (hiw.prop.pierceinvincible)
					{
						switch (hiw.hrtType)
						{
							case HurtBox.HurtType.Invincible:
							case HurtBox.HurtType.Normal:
								SubHIWNormal(hiw, hr, context);
								break;
							case HurtBox.HurtType.Block:
								if (hiw.prop.unblockable)
								{
									SubHIWNormal(hiw, hr, context);
								}
								else
								{
									SubHIWBlock(hiw, hr);
								}
								break;
							case HurtBox.HurtType.Intangible:
							default:
								break;
						}
					}
					break;
				case HurtBox.HurtType.Block:
					if (hiw.prop.unblockable)
					{
						SubHIWNormal(hiw, hr, context);
					}
					else
					{
						SubHIWBlock(hiw, hr);
					}
					break;
				case HurtBox.HurtType.Normal:
					SubHIWNormal(hiw, hr, context);
					break;
				case HurtBox.HurtType.Intangible:
				default:
					return;
			}
		}

		/// <summary>
		/// A blocked hit adds a direction and counts toward the mean. It raises hitlag to blocklag
		/// and raises knockbackDist if they are larger. It adds no damage, hitstun, launch or DI.
		/// </summary>
		private static void SubHIWBlock(HitInWorld hiw, HurtResult hr)
		{
			float angle = GameRules.SpecialAngle(hiw.prop, hiw.hrtGrounded, hiw.hrtDamage, hiw.hrtWeight, hiw.atkDirection, hiw.atkVelocity, hiw.atkCenter, hiw.hrtCenter);
			float kbdist = GameRules.KnockbackDist(hiw.prop, hiw.hrtDamage, hiw.hrtWeight);
			float blag = hiw.prop.blocklag;

			Vector2 dir = Vector2.zero;
			dir.x = Mathf.Cos(Mathf.Deg2Rad * angle);
			dir.y = Mathf.Sin(Mathf.Deg2Rad * angle);

			// Reversible attacks push away from the attacker by position: a hurt point at or to
			// the right of the attacker gives +x, left gives -x. Other attacks mirror x by the
			// attacker's facing in atkDirection.
			if (hiw.prop.reversible)
			{
				float xdif = hiw.hrtPosition.x - hiw.atkPosition.x;
				float xdir = xdif >= 0 ? 1 : -1;
				dir.x = dir.x * xdir;
			}
			else
			{
				dir.x = dir.x * hiw.atkDirection;
			}

			hr.blockhits += 1;
			hr.sendDir += dir.normalized;
			hr.hitlag = blag > hr.hitlag ? blag : hr.hitlag;
			hr.knockbackDist = kbdist > hr.knockbackDist ? kbdist : hr.knockbackDist; //failsafe in case hitbubbles mismatch
		}

		/// <summary>
		/// Damage and hitlag always count. Knockback, direction, hitstun, launch, DI and kill
		/// counts count only when neither armor check fails.
		/// </summary>
		private static void SubHIWNormal(HitInWorld hiw, HurtResult hr, GameInstance context)
		{
			bool fail = false;

			// Launch armor stops the hit when it is above the attack's launcharmorlevel or when it
			// is negative.
			if (hiw.hrtLaunchArmor > hiw.prop.launcharmorlevel || hiw.hrtLaunchArmor < 0)
			{
				fail = true;
			}
			float angle = GameRules.SpecialAngle(hiw.prop, hiw.hrtGrounded, hiw.hrtDamage, hiw.hrtWeight, hiw.atkDirection, hiw.atkVelocity, hiw.atkCenter, hiw.hrtCenter);
			float kbdist = GameRules.KnockbackDist(hiw.prop, hiw.hrtDamage, hiw.hrtWeight);
			// Knockback armor is compared against ten times the distance. For example, kbdist 3 is
			// absorbed by armor of 30 or more.
			if (hiw.hrtKnockbackArmor >= kbdist*10)
			{
				fail = true;
			}

			float lag = hiw.prop.hitlag;
			float hstun = GameRules.HitStunFrames(hiw.prop, hiw.hrtDamage);

			Vector2 dir = Vector2.zero;
			dir.x = Mathf.Cos(Mathf.Deg2Rad * angle);
			dir.y = Mathf.Sin(Mathf.Deg2Rad * angle);

			if (hiw.prop.reversible)
			{
				//This is kind of problematic
				//But Reversibles should be grounded projectiles anyway so fine4now
				float xdif = hiw.hrtPosition.x - hiw.atkPosition.x;
				float xdir = xdif >= 0 ? 1 : -1;
				dir.x = dir.x * xdir;
			}
			else
			{
				dir.x = dir.x * hiw.atkDirection;
			}

			if (!fail)
			{
				hr.kbhits += 1;
				hr.sendDir += dir.normalized;
				hr.hitstun = hstun > hr.hitstun ? hstun : hr.hitstun;
				hr.knockbackDist = kbdist > hr.knockbackDist ? kbdist : hr.knockbackDist; //failsafe in case hitbubbles mismatch

				// launchAboveKnockBack is scaled by 0.1 onto the distance scale. For example, 20
				// launches once kbdist reaches 2.
				if (hiw.prop.launcher && (hiw.prop.launchAboveKnockBack * 0.1f <= kbdist))
					hr.launch = true;

				// DI types merge across hits: Horizontal meeting Vertical in either order becomes
				// Any. Any other pairing takes the newer hit's type, so a later Horizontal
				// replaces an earlier Any. DI in and out keep the largest value seen.
				if (hiw.prop.di_type != AtkProp.DIType.None)
				{
					if (hr.di_type == AtkProp.DIType.None)
					{
						hr.di_type = hiw.prop.di_type;
					}
					else
					{
						if (hr.di_type == AtkProp.DIType.Horizontal && hiw.prop.di_type == AtkProp.DIType.Vertical)
						{
							hr.di_type = AtkProp.DIType.Any;
						}
						else if (hr.di_type == AtkProp.DIType.Vertical && hiw.prop.di_type == AtkProp.DIType.Horizontal)
						{
							hr.di_type = AtkProp.DIType.Any;
						}
						else
						{
							hr.di_type = hiw.prop.di_type;
						}
					}

					hr.di_in = Mathf.Max(hr.di_in, hiw.prop.di_in);
					hr.di_out = Mathf.Max(hr.di_out, hiw.prop.di_out);
				}

				if (hiw.prop.killshot)
					hr.killhits++;
			}
			// Damage is added even for armor-stopped hits.
			hr.hurtdamage += hiw.prop.dmgtot(context);
			hr.hitlag = lag > hr.hitlag ? lag : hr.hitlag;
		}

		//debug
		public static Vector2 SumVector2(List<object> vlist)
		{
			// Adds every non-null entry, unboxed as a Vector2; an empty list gives zero.
			Vector2 v2tot = Vector2.zero;
			foreach (object v2 in vlist)
			{
				if (v2 != null)
					v2tot += (Vector2)v2;
			}
			return v2tot;
		}
	}
}
