using System;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// A sports agent: a ball (whose moves GameSports checks against goals) or a holder of hoops
	/// (whose goals it hands to GameSports and the CPU).
	/// </summary>
	public class GameAgentSports : AttachedGameAgent
	{
		[Serializable]
		public class Config
		{
			public bool activeBall = true;
			public bool bounceOnGoalEdge = true;
			public bool respawnBall;
			public int goalScore = 1;
			public float inheritPush = 1f;

			public Config Clone()
			{
				return (Config)MemberwiseClone();
			}
		}

		public bool isBall;
		public GameModeSports.Ball ballType;
		public float ballRadius = 0.5f;
		[SerializeField]
		Config config = new Config();
		[SerializeField]
		GameObject[] goalGraphics = new GameObject[0];

		[NonSerialized]
		public Config liveconfig = new Config();
		[NonSerialized]
		public Vector2 lastBallPush;
		[NonSerialized]
		public Vector2 lastCenter;

		public void PrepareSports()
		{
			liveconfig = config.Clone();
			lastBallPush = Vector2.zero;
			ResetCenter();
		}

		public void ResetCenter()
		{
			lastCenter = agent.GetCenter();
		}

		public Vector2 GetBallMove()
		{
			return (Vector2)agent.GetCenter() - lastCenter;
		}

		public void CopyState(GameAgentSports other)
		{
			liveconfig = other.liveconfig.Clone();
			lastBallPush = other.lastBallPush;
			lastCenter = other.lastCenter;
		}

		/// <summary>
		/// Writes the goals of this agent's hoops from index start on; returns how many.
		/// </summary>
		public int AddGoals(SportsHoop.HoopGoal[] goals, int start)
		{
			int n = 0;
			foreach (var hoop in GetComponentsInChildren<SportsHoop>())
			{
				if (start + n >= goals.Length)
					break;
				goals[start + n++] = hoop.GetGoal();
			}
			return n;
		}

		/// <summary>
		/// A scored ball asks to be respawned; the sports mode then calls Spawn.
		/// </summary>
		public void Goal()
		{
			liveconfig.respawnBall = true;
		}

		/// <summary>
		/// Puts the ball at pos, at rest (the flight it was on ended, and a holder lets go of it, else
		/// its hold would pull the ball back over the goal line), and clears the respawn request.
		/// </summary>
		public void Spawn(Vector2 pos)
		{
			liveconfig.respawnBall = false;
			context.grabindex.UnGrab(agent.addedToContextOrder);
			GameAgentJumps jumps;
			if (agent.TryGetJumps(out jumps))
				jumps.StopAllJumps();
			GameAgentMovement move;
			if (agent.TryGetMovement(out move))
			{
				move.TeleportTo(pos);
				move.EffectTeleport();
				move.moveVel = Vector2.zero;
			}
			ResetCenter();
		}

		public void ActivateGoalGraphics()
		{
			foreach (var g in goalGraphics)
				g.SetActive(true);
		}

		/// <summary>
		/// A ball takes on inheritPush of the pushes GameSports gathered this frame.
		/// </summary>
		public void UpdateSports()
		{
			GameAgentMovement move;
			if (isBall && lastBallPush != Vector2.zero && agent.TryGetMovement(out move))
				move.moveVel += lastBallPush * liveconfig.inheritPush;
		}
	}
}
