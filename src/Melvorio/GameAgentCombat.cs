/*
 * Keeps an agent's combat state across frames and turns each frame's resolved outcome into
 * effects. PrepareCombat caches the agent's data, state machine and movement, and must run before
 * the other methods, which test the has* flags instead of looking those parts up again.
 * ReceiveCombatMessage is the per-frame entry point. It applies lag and on-hit actions for hits
 * dealt, then either cancels into a grab state or sums the hurts into damage, lag, stun and a
 * flinch or launch. UpdateCombat runs on its own to tick invincibility and move an agent that has
 * left the blastzones into its die move. liveconfig is the per-life working copy of config that
 * these methods read and ResetConfig restores.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// What happens to an agent in a fight: damage taken, hitlag, hitstun, launch, block push,
	/// grabs and KO by blastzone. ResolveCombat's fates arrive through CombatMessage. Hitstun frames
	/// go to the "stun" data float and the launch direction to lastRedirect, from where the
	/// moveset's flinch and launch states (a KnockbackJump) read them.
	/// </summary>
	public class GameAgentCombat : AttachedGameAgent
	{
		/// <summary>
		/// All fields are value types, so MemberwiseClone gives a fully separate copy. Because of
		/// that, edits to liveconfig, such as UpdateCombat turning checkBlastzones off, never reach
		/// the serialized config.
		/// </summary>
		[Serializable]
		public class Config
		{
			public float weight = 100f;
			/// <summary>
			/// Used only when a hurt frame has block hits but no knockback hits: blockPush times
			/// the summed send direction's x is added to horizontal velocity.
			/// </summary>
			public float blockPush = 10f;
			public int blockHoldVertical;
			public int blockHoldHorizontal;
			public int grabinvulnerability;
			public bool getgrabbed = true;
			/// <summary>
			/// alwaysLaunch turns a flinch into a launch, but preventLaunches overrides both it and
			/// the hurt's own launch, so with both set the agent only flinches.
			/// </summary>
			public bool alwaysLaunch;
			public bool preventHitstunTurn;
			public bool preventLaunches;
			/// <summary>
			/// UpdateCombat turns this off once a die move starts so the KO fires once. The top
			/// zone is ignored unless checkTopBlastzone is also set.
			/// </summary>
			public bool checkBlastzones = true;
			public bool checkTopBlastzone;

			public Config Clone()
			{
				return (Config)MemberwiseClone();
			}
		}

		/// <summary>
		/// Settings a spawner hands to the agent it spawned; each set flag applies its value.
		/// </summary>
		public struct ConfigureMessage
		{
			public bool setPlayerIndex, setAttackTeam, setDefendTeam, setProjectileLevel, setDirection, setRedirect, gotSpawned;
			public int playerIndex, attackTeam, defendTeam, projectileLevel;
			public float direction;
			public Vector2 redirect;
		}

		/// <summary>
		/// One frame's outcome for this agent: result flags plus the hits it dealt and the hurts it
		/// took. The hits and hurts counts decide whether each list is read at all.
		/// </summary>
		public struct CombatMessage
		{
			public CombatFate.EndResult result;
			public List<CombatFate.HitInWorld> hitlist;
			public List<CombatFate.HitInWorld> hurtlist;
			public int hits;
			public int hurts;
		}

		[SerializeField]
		Config config = new Config();
		[SerializeField]
		bool projectile;
		public float CriticalRespawnHeal = 50f;
		public float CriticalRespawnMaxDamage = 100f;

		[NonSerialized]
		public Config liveconfig = new Config();
		/// <summary>
		/// Zeroed by PrepareCombat and only ever increased here, by each hurt frame's summed
		/// damage.
		/// </summary>
		[NonSerialized]
		public float DamageTaken;
		[NonSerialized]
		public int projectilelevel;
		/// <summary>
		/// Both timers use the same units as agent.state_dt and count down in UpdateCombat; either
		/// one above zero makes Invincible true.
		/// </summary>
		[NonSerialized]
		public float invincibleBoonFrames;
		[NonSerialized]
		public float respawnInvincibleFrames;
		[NonSerialized]
		public int blockTimingFrames = -1;
		[NonSerialized]
		public SAEventKO.KO lastKOtype;
		[NonSerialized]
		public Blastzone.ZoneType lastBlastzone;
		/// <summary>
		/// -1 means no launcher is recorded. PrepareCombat resets all three, and a knockback hurt
		/// sets them from the hitter. Configure with gotSpawned sets the player index and team from
		/// this agent itself.
		/// </summary>
		[NonSerialized]
		public int launchedByPlayerIndex = -1;
		[NonSerialized]
		public int launchedByTeam = -1;
		[NonSerialized]
		public int launchedByGameTeam = -1;
		/// <summary>
		/// Unit launch direction from the last knockback hurt, or a spawner's redirect exactly as
		/// given.
		/// </summary>
		[NonSerialized]
		public Vector2 lastRedirect;
		[NonSerialized]
		public float lastTurn;
		[NonSerialized]
		public AtkProp.AtkType lastHitType;
		[NonSerialized]
		public AtkProp.Direction lastHitDirection;
		[NonSerialized]
		public bool lastHitForceJabReset;
		[NonSerialized]
		public float lastHitForward;
		[NonSerialized]
		public AtkProp.DIType LastDIType;
		[NonSerialized]
		public float LastDIIn;
		[NonSerialized]
		public float LastDIOut;
		[NonSerialized]
		public Vector2 lastLaunchApproximateDestination;
		/// <summary>
		/// The onhit_ fields describe only the latest frame with hits or hurts and are overwritten
		/// each time. They are set before FireOnHits runs, so tied actions see this frame's values.
		/// </summary>
		[NonSerialized]
		public Vector3 onhit_lastHitPositionRelativeToPos;
		[NonSerialized]
		public bool onhit_lastHitInvincible, onhit_lastHitBlock, onhit_lastHitWellBlocked, onhit_lastHitPerfectBlocked;
		[NonSerialized]
		public float onhit_lastHurtDamage, onhit_lastHurtKnockback, onhit_lastHitDamage;
		[NonSerialized]
		public bool onhit_lastHurtWellBlock, onhit_lastHurtPerfectBlock;
		[NonSerialized]
		public AtkProp.AtkType onhit_lastHurtAttackType;

		/// <summary>
		/// Registered state actions fired when a hitbox of this agent lands (hitbox) or a hurtbox
		/// is hit; a box of -1 means any box.
		/// </summary>
		private struct OnHitTie
		{
			public int reg;
			public int box;
			public bool hitbox;
		}

		/// <summary>
		/// Cleared by ResetConfig and ResetOnHits. Duplicate ties are kept, and each one fires.
		/// </summary>
		private List<OnHitTie> onHitTies = new List<OnHitTie>();
		/// <summary>
		/// Index of the stun float in the agent data, or -1 without data; resolved once in
		/// PrepareCombat.
		/// </summary>
		private int stunDataId = -1;
		/// <summary>
		/// State entered instead of the stock grabbing move when this agent grabs; -1 means the
		/// stock move is used.
		/// </summary>
		private int commandGrabState = -1;
		/// <summary>
		/// Cached presence flags, so per-frame code can skip missing parts without new lookups.
		/// </summary>
		private bool hasData;
		private GameAgentData data;
		private bool hasStateMachine;
		private GameAgentStateMachine stateMachine;
		private bool hasMovement;
		private GameAgentMovement move;

		public int StunDataId
		{
			get { return stunDataId; }
		}

		public bool IsProjectile
		{
			get { return projectile; }
		}

		public bool Invincible
		{
			get { return invincibleBoonFrames > 0f || respawnInvincibleFrames > 0f; }
		}

		/// <summary>
		/// The component lookups come first because stunDataId needs data. ResetConfig then clears
		/// all ties, so ties must be added after this call.
		/// </summary>
		public void PrepareCombat()
		{
			hasData = agent.TryGetData(out data);
			hasStateMachine = agent.TryGetStateMachine(out stateMachine);
			hasMovement = agent.TryGetMovement(out move);
			stunDataId = hasData ? data.GetFloatId(GameRules.Keys.Stun) : -1;
			ResetConfig();
			DamageTaken = 0f;
			invincibleBoonFrames = 0f;
			respawnInvincibleFrames = 0f;
			lastBlastzone = Blastzone.ZoneType.None;
			launchedByPlayerIndex = launchedByTeam = launchedByGameTeam = -1;
			commandGrabState = -1;
		}

		/// <summary>
		/// Also drops every on-hit tie, so anything tied earlier has to be tied again.
		/// </summary>
		public void ResetConfig()
		{
			liveconfig = config.Clone();
			onHitTies.Clear();
		}

		public void TieActionToAllHitboxes(int reg)
		{
			onHitTies.Add(new OnHitTie { reg = reg, box = -1, hitbox = true });
		}

		public void TieActionToAllHurtboxes(int reg)
		{
			onHitTies.Add(new OnHitTie { reg = reg, box = -1, hitbox = false });
		}

		public void TieActionToHitbox(int reg, int box)
		{
			onHitTies.Add(new OnHitTie { reg = reg, box = box, hitbox = true });
		}

		public void TieActionToHurtbox(int reg, int box)
		{
			onHitTies.Add(new OnHitTie { reg = reg, box = box, hitbox = false });
		}

		public void ResetOnHits()
		{
			onHitTies.Clear();
		}

		/// <summary>
		/// Each tie of the requested kind fires its action at most once per list. The first entry
		/// whose hitbox or hurtbox index matches (any entry, for box -1) fires it, and the scan
		/// stops. Example: a hurtbox tie on box 2 with two hurts on box 2 fires once; with no hurt
		/// on box 2 it fires nothing.
		/// </summary>
		void FireOnHits(List<CombatFate.HitInWorld> list, bool hitbox)
		{
			for (int t = 0; t < onHitTies.Count; t++)
			{
				var tie = onHitTies[t];
				if (tie.hitbox != hitbox)
					continue;
				foreach (var h in list)
				{
					if (tie.box < 0 || tie.box == (hitbox ? h.hb_index : h.hrt_index))
					{
						agent.FireRegisteredStateAction(tie.reg);
						break;
					}
				}
			}
		}

		public void SetProjectile(bool p)
		{
			projectile = p;
		}

		public void SetCommandGrabState(int state)
		{
			commandGrabState = state;
		}

		/// <summary>
		/// Applies only the flagged fields. gotSpawned reads the agent's playerIndex and attackteam
		/// as they are at this call, so those must already be set.
		/// </summary>
		public void Configure(ConfigureMessage cm)
		{
			if (cm.setProjectileLevel)
				projectilelevel = cm.projectileLevel;
			if (cm.setRedirect)
				lastRedirect = cm.redirect;
			if (cm.gotSpawned)
			{
				launchedByPlayerIndex = agent.playerIndex;
				launchedByTeam = agent.attackteam;
			}
		}

		/// <summary>
		/// Copies the live combat state field by field. The on-hit ties, cached components and
		/// onhit_ fields stay this agent's own.
		/// </summary>
		public void CopyState(GameAgentCombat other)
		{
			liveconfig = other.liveconfig.Clone();
			projectile = other.projectile;
			DamageTaken = other.DamageTaken;
			projectilelevel = other.projectilelevel;
			invincibleBoonFrames = other.invincibleBoonFrames;
			respawnInvincibleFrames = other.respawnInvincibleFrames;
			blockTimingFrames = other.blockTimingFrames;
			lastKOtype = other.lastKOtype;
			lastBlastzone = other.lastBlastzone;
			launchedByPlayerIndex = other.launchedByPlayerIndex;
			launchedByTeam = other.launchedByTeam;
			launchedByGameTeam = other.launchedByGameTeam;
			lastRedirect = other.lastRedirect;
			lastTurn = other.lastTurn;
			lastHitType = other.lastHitType;
			lastHitDirection = other.lastHitDirection;
			lastHitForceJabReset = other.lastHitForceJabReset;
			lastHitForward = other.lastHitForward;
			LastDIType = other.LastDIType;
			LastDIIn = other.LastDIIn;
			LastDIOut = other.LastDIOut;
			lastLaunchApproximateDestination = other.lastLaunchApproximateDestination;
			commandGrabState = other.commandGrabState;
		}

		/// <summary>
		/// Counts invincibility down and checks the blastzones: an agent past one goes to the die
		/// move for that side (whose moveset KOs it), or is removed when it has none.
		/// </summary>
		public void UpdateCombat()
		{
			// Clamped at zero so a long frame never leaves a negative timer.
			invincibleBoonFrames = Mathf.Max(invincibleBoonFrames - agent.state_dt, 0f);
			respawnInvincibleFrames = Mathf.Max(respawnInvincibleFrames - agent.state_dt, 0f);
			if (!liveconfig.checkBlastzones)
				return;
			// Any zone other than None counts, except Top when checkTopBlastzone is off.
			var zone = context.blastzones.GetBlast(agent.GetCenter());
			if (zone == Blastzone.ZoneType.None || (zone == Blastzone.ZoneType.Top && !liveconfig.checkTopBlastzone))
				return;
			lastBlastzone = zone;
			// Without a state machine, or without a die move for that side, die is -1 and the
			// agent is only flagged for destruction.
			int die = hasStateMachine ? stateMachine.GetStateId(DieMove(zone)) : -1;
			if (die < 0)
			{
				agent.destroyAfterFrame = true;
				return;
			}
			// Zeroing velocity and turning the check off keep the KO from firing again while the
			// die move plays; ResetConfig turns the check back on.
			if (hasMovement)
				move.moveVel = Vector2.zero;
			stateMachine.CancelToState(die);
			liveconfig.checkBlastzones = false;
		}

		/// <summary>
		/// Bottom and any unlisted zone fall to the default; InstaKill uses the box move.
		/// </summary>
		static string DieMove(Blastzone.ZoneType zone)
		{
			switch (zone)
			{
				case Blastzone.ZoneType.Top: return GameAgentStateMachine.DieTopMoveID;
				case Blastzone.ZoneType.Left: return GameAgentStateMachine.DieLeftMoveID;
				case Blastzone.ZoneType.Right: return GameAgentStateMachine.DieRightMoveID;
				case Blastzone.ZoneType.InstaKill: return GameAgentStateMachine.DieBoxMoveID;
				default: return GameAgentStateMachine.DieBottomMoveID;
			}
		}

		/// <summary>
		/// The holder learns that the agent it held was KOed and lets go.
		/// </summary>
		public void GrabbedKO()
		{
			if (hasStateMachine)
				stateMachine.CancelToState(stateMachine.GetStateId(GameAgentStateMachine.IdleMoveId));
		}

		/// <summary>
		/// Applies this frame's fate: hits this agent dealt, hurts it took (summed by
		/// AgentCombatUtilities.SumHurts into damage, lag, stun and knockback) and grabs.
		/// </summary>
		public void ReceiveCombatMessage(CombatMessage cm)
		{
			// Hits dealt are always applied first, so an attacker gets its hitlag and on-hit
			// actions even on a frame it is grabbed.
			if (cm.hits > 0)
				TakeHits(cm.hitlist);
			if ((cm.result & CombatFate.EndResult.Destroyed) != 0)
				agent.destroyAfterFrame = true;
			if ((cm.result & CombatFate.EndResult.Turn) != 0 && hasMovement)
				move.SetDirection(-move.ForwardDir);
			// Grabbed and Grabbing both return before hurts are read, so that frame's hurts add no
			// damage, lag or stun. Grabbed wins when both flags are set.
			if ((cm.result & CombatFate.EndResult.Grabbed) != 0)
			{
				CancelTo(GameAgentStateMachine.GrabbedMoveId);
				return;
			}
			if ((cm.result & CombatFate.EndResult.Grabbing) != 0)
			{
				if (commandGrabState >= 0)
					stateMachine.CancelToState(commandGrabState);
				else
					CancelTo(GameAgentStateMachine.GrabbingMoveId);
				return;
			}
			// Rebound is used only on a frame with no hurts; a hurt's flinch or launch takes
			// priority.
			if (cm.hurts > 0)
				TakeHurts(cm.hurtlist);
			else if ((cm.result & CombatFate.EndResult.Rebound) != 0)
				CancelTo(GameAgentStateMachine.ReboundMoveID);
		}

		void TakeHits(List<CombatFate.HitInWorld> hits)
		{
			// Damage is the sum over all hits, but self-lag is the largest single value: blocklag
			// against block hurtboxes, hitlagself otherwise. Example: hitlagself 6 on one hit and
			// blocklag 4 on a blocked one gives 6.
			float damage = 0f, selfLag = 0f;
			onhit_lastHitBlock = onhit_lastHitInvincible = onhit_lastHitWellBlocked = onhit_lastHitPerfectBlocked = false;
			foreach (var h in hits)
			{
				damage += h.prop.dmgtot(context);
				selfLag = Mathf.Max(selfLag, h.hrtType == HurtBox.HurtType.Block ? h.prop.blocklag : h.prop.hitlagself);
				// Overwritten for each hit, so the last entry in the list sets it.
				onhit_lastHitPositionRelativeToPos = h.hitPosition - agent.GetPosition();
				onhit_lastHitBlock |= h.hrtType == HurtBox.HurtType.Block;
				onhit_lastHitInvincible |= h.hrtType == HurtBox.HurtType.Invincible;
				onhit_lastHitWellBlocked |= h.hrtWellBlocked;
				onhit_lastHitPerfectBlocked |= h.hrtPerfectBlocked;
			}
			onhit_lastHitDamage = damage;
			// Both lag trackers get the same value.
			agent.lagState.MaxLag(selfLag);
			agent.lagMovement.MaxLag(selfLag);
			FireOnHits(hits, true);
		}

		void TakeHurts(List<CombatFate.HitInWorld> hurts)
		{
			// SumHurts folds all hurts into one result. The last-hit fields come from that result,
			// while the block flags are ORed over the list below.
			var hr = AgentCombatUtilities.SumHurts(hurts, context);
			lastHitType = onhit_lastHurtAttackType = hr.lastHitType;
			lastHitDirection = hr.lastHitDir;
			lastHitForceJabReset = hr.lastHitForceJabReset;
			lastHitForward = hr.lastHitForward;
			onhit_lastHurtDamage = hr.hurtdamage;
			onhit_lastHurtKnockback = hr.knockbackDist;
			onhit_lastHurtWellBlock = onhit_lastHurtPerfectBlock = false;
			foreach (var h in hurts)
			{
				onhit_lastHurtWellBlock |= h.hrtWellBlocked;
				onhit_lastHurtPerfectBlock |= h.hrtPerfectBlocked;
			}
			// Damage is added even when the hurt causes no knockback.
			DamageTaken += hr.hurtdamage;
			agent.lagState.MaxLag(hr.hitlag);
			agent.lagMovement.MaxLag(hr.hitlag);
			FireOnHits(hurts, false);

			// kbhits above zero means at least one hurt carries knockback; only then are the
			// launcher, direction, stun and state replaced.
			if (hr.kbhits > 0)
			{
				launchedByPlayerIndex = hr.hitByPlayerIndex;
				launchedByTeam = hr.hitByTeam;
				launchedByGameTeam = hr.hitByGameTeam;
				lastRedirect = hr.sendDir.normalized;
				LastDIType = hr.di_type;
				LastDIIn = hr.di_in;
				LastDIOut = hr.di_out;
				// Example: center (0,0), sendDir (3,4) and knockbackDist 10 give lastRedirect
				// (0.6,0.8) and a destination of (6,8). A zero sendDir normalizes to zero, which
				// puts the destination at the center.
				lastLaunchApproximateDestination = (Vector2)agent.GetCenter() + lastRedirect * hr.knockbackDist;
				// Faces -lastHitForward and records the change as lastTurn. With lastHitForward 1
				// and ForwardDir 1, lastTurn is -1 and the agent now faces -1; with ForwardDir -1,
				// lastTurn is 1.
				if (!liveconfig.preventHitstunTurn && hasMovement && hr.lastHitForward != 0f)
				{
					lastTurn = -hr.lastHitForward * move.ForwardDir;
					move.SetDirection(-hr.lastHitForward);
				}
				// Written before the cancel, so the flinch or launch state can read this frame's
				// hitstun.
				if (hasData)
					data.SetFloat(stunDataId, hr.hitstun);
				// Clears any velocity from before the hit before the new state starts.
				if (hasMovement)
					move.moveVel = Vector2.zero;
				// preventLaunches overrides both sources of a launch.
				bool launch = (hr.launch || liveconfig.alwaysLaunch) && !liveconfig.preventLaunches;
				CancelTo(launch ? GameAgentStateMachine.FlyMoveID : GameAgentStateMachine.FlinchMoveID);
			}
			else if (hr.blockhits > 0 && hasMovement)
			{
				// The push adds to the existing velocity rather than replacing it. Example:
				// sendDir.x -1 with blockPush 10 takes 10 off the x velocity.
				move.moveVel.x += hr.sendDir.x * liveconfig.blockPush;
			}
		}

		/// <summary>
		/// Looks the state up by name on every call, and does nothing without a state machine.
		/// </summary>
		void CancelTo(string move)
		{
			if (hasStateMachine)
				stateMachine.CancelToState(stateMachine.GetStateId(move));
		}
	}
}
