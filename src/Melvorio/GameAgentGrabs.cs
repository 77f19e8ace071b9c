using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// The holding side of a grab (pummel, throw, hold position) and the escape of the held side.
	/// Who holds whom is kept in the context's GameGrabIndex by context order.
	/// </summary>
	public class GameAgentGrabs : AttachedGameAgent
	{
		[Serializable]
		public class Config
		{
			public bool hardSyncPos = true;
			public bool allowGrabEscape = true;

			public Config Clone()
			{
				return (Config)MemberwiseClone();
			}
		}

		[SerializeField]
		Config config = new Config();

		[NonSerialized]
		public Config liveconfig = new Config();
		[NonSerialized]
		public float grabbedAgentWeight;

		private List<CombatFate.HitInWorld> hurtlist = new List<CombatFate.HitInWorld>(1);

		public void PrepareGrabs()
		{
			ResetConfig();
			grabbedAgentWeight = 0f;
		}

		public void ResetConfig()
		{
			liveconfig = config.Clone();
		}

		public void CopyState(GameAgentGrabs other)
		{
			liveconfig = other.liveconfig.Clone();
			grabbedAgentWeight = other.grabbedAgentWeight;
		}

		bool TryGetHeld(out GameAgent held)
		{
			int order;
			held = null;
			return context.grabindex.TryGetGrabbed(agent.addedToContextOrder, out order) && context.GetAgentFromOrderAdded(order, out held);
		}

		/// <summary>
		/// Keeps the held agent's sync bone on this agent's sync bone.
		/// </summary>
		public void UpdateGrabs()
		{
			GameAgent held;
			if (!TryGetHeld(out held))
			{
				grabbedAgentWeight = 0f;
				return;
			}
			grabbedAgentWeight = held.Weight;
			GameAgentBones mine, theirs;
			GameAgentMovement move;
			if (liveconfig.hardSyncPos && agent.TryGetBones(out mine) && held.TryGetBones(out theirs) && held.TryGetMovement(out move)
				&& mine.syncBone != null && theirs.syncBone != null)
			{
				move.TeleportTo((Vector2)mine.syncBone.position - ((Vector2)theirs.syncBone.position - move.MovementState.worldPos));
				move.EffectTeleport();
			}
		}

		/// <summary>
		/// Damages the held agent with the prop (a pummel) without letting it go.
		/// </summary>
		public void HurtGrabbedCharacter(AtkProp prop)
		{
			GameAgent held;
			if (!TryGetHeld(out held))
				return;
			GameAgentCombat combat;
			if (held.TryGetCombat(out combat))
				combat.DamageTaken += prop.dmgtot(context);
			held.lagState.MaxLag(prop.hitlag);
			held.lagMovement.MaxLag(prop.hitlag);
			agent.lagState.MaxLag(prop.hitlagself);
			agent.lagMovement.MaxLag(prop.hitlagself);
			GameAgentStateMachine sm;
			if (held.TryGetStateMachine(out sm))
				sm.CancelToState(sm.GetStateId(GameAgentStateMachine.GrabbedFlinchId));
		}

		/// <summary>
		/// Lets go of the held agent and hits it with the prop, as if struck by this agent; with
		/// custom set it is first moved to the offset (x mirrored by facing) from this agent.
		/// </summary>
		public void LaunchGrabbedCharacter(AtkProp prop, bool custom, float x, float y)
		{
			GameAgent held;
			if (!TryGetHeld(out held))
				return;
			context.grabindex.UnGrab(agent.addedToContextOrder);
			GameAgentMovement move;
			if (custom && held.TryGetMovement(out move))
			{
				move.TeleportTo((Vector2)agent.GetPosition() + new Vector2(x * agent.ForwardDir, y));
				move.EffectTeleport();
			}
			GameAgentCombat combat;
			var hiw = new CombatFate.HitInWorld
			{
				attackerTeam = agent.attackteam,
				attackerGameTeam = agent.gameteam,
				attackerPlayerIndex = agent.playerIndex,
				hurtTeam = held.defendteam,
				hurtPlayerIndex = held.playerIndex,
				hitPosition = held.GetCenter(),
				atkDirection = agent.ForwardDir,
				atkPosition = agent.GetPosition(),
				atkCenter = agent.GetCenter(),
				hrtType = HurtBox.HurtType.Normal,
				hrtPosition = held.GetPosition(),
				hrtCenter = held.GetCenter(),
				hrtGrounded = held.Grounded,
				hrtDamage = held.TryGetCombat(out combat) ? combat.DamageTaken : 0f,
				hrtWeight = held.Weight,
			};
			hiw.prop.CopyFrom(prop);
			hurtlist.Clear();
			hurtlist.Add(hiw);
			held.CombatMessageAgent(new GameAgentCombat.CombatMessage
			{
				result = CombatFate.EndResult.Tossed,
				hurtlist = hurtlist,
				hurts = 1,
				hitlist = new List<CombatFate.HitInWorld>(0),
			});
			agent.lagState.MaxLag(prop.hitlagself);
			agent.lagMovement.MaxLag(prop.hitlagself);
		}

		public bool AllowedToEscape()
		{
			int order;
			GameAgent holder;
			GameAgentGrabs grabs;
			return context.grabindex.TryGetGrabbing(agent.addedToContextOrder, out order) && context.GetAgentFromOrderAdded(order, out holder)
				&& holder.TryGetGrabs(out grabs) && grabs.liveconfig.allowGrabEscape;
		}

		/// <summary>
		/// The held agent breaks free: the grab ends and the holder is knocked back to its
		/// rebound move.
		/// </summary>
		public void NotifyGrabberAndEscape()
		{
			int order;
			GameAgent holder;
			if (!context.grabindex.TryGetGrabbing(agent.addedToContextOrder, out order))
				return;
			context.grabindex.UnGrab(agent.addedToContextOrder);
			GameAgentStateMachine sm;
			if (context.GetAgentFromOrderAdded(order, out holder) && holder.TryGetStateMachine(out sm))
				sm.CancelToState(sm.GetStateId(GameAgentStateMachine.ReboundMoveID));
		}
	}
}
