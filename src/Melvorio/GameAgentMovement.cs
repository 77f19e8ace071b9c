using System;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// Integrates an agent's velocity each frame (control, friction, gravity, jumps, root motion,
	/// pushes) and moves its collision quad through the stage with GameStage.PerformMovement.
	/// worldPos is the bottom point of the quad, where the agent stands.
	/// </summary>
	public class GameAgentMovement : AttachedGameAgent
	{
		public enum Direction
		{
			Right,
			Left
		}

		[Serializable]
		public class Config
		{
			public float gravity = 60f;
			public float antigravity;
			public float fallSpeed = 20f;
			public float fallSpeedMultiplier = 1f;
			public float floorFriction = 40f;
			public float floorAcc = 60f;
			public float floorDec = 60f;
			public float floorBrake = 60f;
			public float floorSpeed = 8f;
			public float floorDecay = 30f;
			public float airFriction = 10f;
			public float airAcc = 30f;
			public float airDec = 10f;
			public float airBrake = 30f;
			public float airSpeed = 6f;
			public float airDecay = 10f;
			public float xSpeedMultiplier = 1f;
			public Vector2 rootMotionMult = Vector2.one;
			public float minColH = 2f;
			public float minColW = 1f;
			public float extendBottom;
			public float checkFloorThickness;
			public float increaseMoveDT;
			public float increaseMoveDTFalloff;
			public float crowdPushRadius = 0.5f;
			public float crowdPushWeight = 1f;
			public float crowdPushMaxDistPerFrame = 0.2f;
			public float grabEdgeExtendFwd;
			public float grabEdgeExtendBack;
			public float grabEdgeExtendUp;
			public float grabEdgeExtendDown;
			public float allowCtrl = 1f;
			public bool rootPosReset;
			public bool disableMovement;
			public bool disableSink;
			public bool disableCollision;
			public bool crowdPushing;
			public bool crowdPushingFromLedge;
			public bool grabEdge;
			public bool resizeCollision;
			public bool bottomCollisionWorldPos;
			public bool forceNextFloorCheck;
			public bool checkFloorFromMid;
			public bool extendFloorCheckToMid;

			public Config Clone()
			{
				return (Config)MemberwiseClone();
			}
		}

		[SerializeField]
		Config config = new Config();
		[SerializeField]
		GameStage.MovementConfig moveConfig = new GameStage.MovementConfig { getParented = true };
		[SerializeField]
		string grabEdgeStateId = GameAgentStateMachine.GrabEdgeMoveID;

		[NonSerialized]
		public Config liveconfig = new Config();
		[NonSerialized]
		public GameStage.MovementState MovementState = new GameStage.MovementState();
		[NonSerialized]
		public Vector2 moveVel;
		[NonSerialized]
		public Direction direction;
		[NonSerialized]
		public int framesSinceTeleport;
		/// <summary>
		/// Sideways distance others push this agent by; used up by the next movement.
		/// </summary>
		[NonSerialized]
		public float slideX;

		private Vector2 lastFrameMovement;
		private Vector2 alterVel;
		private Vector2 alterFalloff = Vector2.one;
		private Vector2 forcedMovement;
		private float pushMovement;

		private bool hasBones;
		private GameAgentBones bones;
		private bool hasJumps;
		private GameAgentJumps jumps;
		private bool hasStateMachine;
		private GameAgentStateMachine stateMachine;
		private bool hasControls;
		private GameAgentControls controls;
		private bool hasAnim;
		private GameAgentAnimation anim;

		public float ForwardDir
		{
			get { return direction == Direction.Right ? 1f : -1f; }
		}

		public Vector2 WorldPos
		{
			get { return MovementState.worldPos; }
		}

		public Vector2 LastFrameMovement
		{
			get { return lastFrameMovement; }
		}

		public string GrabEdgeStateId
		{
			get { return grabEdgeStateId; }
		}

		public void PrepareMovement()
		{
			hasBones = agent.TryGetBones(out bones);
			hasJumps = agent.TryGetJumps(out jumps);
			hasStateMachine = agent.TryGetStateMachine(out stateMachine);
			hasControls = agent.TryGetControls(out controls);
			hasAnim = agent.TryGetAnim(out anim);
			ResetConfig();
			MovementState.Clear();
			moveVel = Vector2.zero;
			ClearAlterMoveVel();
			forcedMovement = Vector2.zero;
			pushMovement = 0f;
			TeleportTo(hasBones && bones.posBone != null ? bones.posBone.position : transform.position);
			EffectTeleport();
		}

		public void ResetConfig()
		{
			liveconfig = config.Clone();
			MovementState.config.CopyFrom(moveConfig);
		}

		public void WhenRecycled()
		{
			moveVel = Vector2.zero;
			MovementState.Clear();
		}

		public void CopyState(GameAgentMovement other)
		{
			liveconfig = other.liveconfig.Clone();
			MovementState.CopyFrom(other.MovementState);
			moveVel = other.moveVel;
			direction = other.direction;
			framesSinceTeleport = other.framesSinceTeleport;
			lastFrameMovement = other.lastFrameMovement;
			alterVel = other.alterVel;
			alterFalloff = other.alterFalloff;
			forcedMovement = other.forcedMovement;
			pushMovement = other.pushMovement;
		}

		public void SetDirection(float dir)
		{
			if (dir > 0f)
				direction = Direction.Right;
			else if (dir < 0f)
				direction = Direction.Left;
		}

		/// <summary>
		/// Puts the agent at pos in the air, with its quad rebuilt around it. One taken off its floor has left it, as
		/// at an edge, so a state that falls when it leaves the ground (idle) falls.
		/// </summary>
		public void TeleportTo(Vector2 pos)
		{
			bool leftFloor = MovementState.grounded;
			MovementState.SetNewParent(StageLine.Default);
			// Put elsewhere, it lands on the floor it stood on as on any other.
			MovementState.prevparent = StageLine.Default;
			MovementState.atRatio = 0f;
			MovementState.worldPos = pos;
			SetQuad();
			MovementState.prevQuad.CopyPts(MovementState.currentQuad);
			if (leftFloor)
				MovementCallback(GameStage.MovementEvent.LeftEdge);
		}

		/// <summary>
		/// Makes a teleport show: bones go to the new position and the frame counts as a jump in
		/// position, not as travel.
		/// </summary>
		public void EffectTeleport()
		{
			framesSinceTeleport = 0;
			lastFrameMovement = Vector2.zero;
			SyncPosition();
		}

		public void LeaveParent()
		{
			MovementState.LeaveParent(this);
		}

		public void ClearAlterMoveVel()
		{
			alterVel = Vector2.zero;
			alterFalloff = Vector2.one;
		}

		/// <summary>
		/// Adds a velocity that is scaled by falloff each frame (a falloff of 1 keeps it).
		/// </summary>
		public void AddAlterMoveVel(Vector2 alter, Vector2 falloff)
		{
			alterVel += alter;
			alterFalloff = falloff;
		}

		public void AddForcedMovement(Vector2 move)
		{
			forcedMovement += move;
		}

		public void AddPushMovement(float push)
		{
			pushMovement += push;
		}

		/// <summary>
		/// The extra move time that increaseMoveDT grants this step; it falls off by
		/// increaseMoveDTFalloff per frame.
		/// </summary>
		public float TakeIncreaseMoveDT(float dt)
		{
			float extra = liveconfig.increaseMoveDT * dt;
			liveconfig.increaseMoveDT = Mathf.MoveTowards(liveconfig.increaseMoveDT, 0f, liveconfig.increaseMoveDTFalloff * dt);
			return extra;
		}

		/// <summary>
		/// Looks straight down from the agent for a floor within range and stands it there.
		/// </summary>
		public void FindFloorAndParent(float range)
		{
			Vector2 start = MovementState.worldPos + Vector2.up * 0.01f;
			Vector2 end = start + Vector2.down * range;
			AABB2D box = AABB2D.Default;
			box.Include(start, end);
			Vector2 hitV, endUpAt;
			StageLine sl;
			if (context.stage.HitStage(StageLine.WallType.FLOOR, box, start, end, out hitV, out endUpAt, out sl, MovementState.config.fallThrough, false, -1, -1, MovementState.config.ignoreStageLayer))
			{
				Vector2 old = MovementState.worldPos;
				MovementState.SetNewParent(sl);
				MovementState.atEdge = 0f;
				MovementState.CalcRatio(Mathf.Clamp((start + hitV - sl.start).magnitude, 0f, sl.length));
				MovementState.worldPos = sl.start + sl.dir * MovementState.atRatio;
				MovementState.currentQuad.Move(MovementState.worldPos - old);
				if (moveVel.y < 0f)
					moveVel.y = 0f;
				MovementCallback(GameStage.MovementEvent.NewParent);
			}
		}

		public void MovementCallback(GameStage.MovementEvent mev)
		{
			if (mev == GameStage.MovementEvent.Landed && moveVel.y < 0f)
				moveVel.y = 0f;
			if (hasStateMachine && (stateMachine.GetEventInterest() & mev) != 0)
				stateMachine.MovementCallback(mev);
			if (hasJumps)
				jumps.MovementCallback(mev);
		}

		public void UpdateMovement()
		{
			Vector2 start = MovementState.worldPos;
			framesSinceTeleport += 1;
			// An agent on a ledge hangs where the stage put it; asking for its ledge each frame keeps the hold.
			bool hanging = context.stage.TryGetCurrentEdge(agent.addedToContextOrder, out _, out _);
			if (hanging)
				moveVel = Vector2.zero;
			if (liveconfig.disableMovement || hanging)
			{
				lastFrameMovement = Vector2.zero;
				forcedMovement = Vector2.zero;
				pushMovement = 0f;
				SyncPosition();
				return;
			}
			if (hasStateMachine)
				stateMachine.PreMovement();
			if (hasJumps)
				jumps.UpdateJumps();

			float dt = agent.move_dt;
			float dt_f = agent.move_dt_f;
			bool grounded = MovementState.grounded;
			int ctrlX = hasControls && liveconfig.allowCtrl > 0f && controls.LastBuffer.Length > 0 ? controls.LastBuffer[0].state.Horizontal : 0;
			float speed = (grounded ? liveconfig.floorSpeed : liveconfig.airSpeed) * liveconfig.xSpeedMultiplier * liveconfig.allowCtrl;
			if (ctrlX != 0)
			{
				float target = ctrlX * speed;
				float rate;
				if (moveVel.x != 0f && Mathf.Sign(moveVel.x) != ctrlX)
					rate = grounded ? liveconfig.floorBrake : liveconfig.airBrake;
				else if (Mathf.Abs(moveVel.x) <= speed)
					rate = grounded ? liveconfig.floorAcc : liveconfig.airAcc;
				else
					rate = grounded ? liveconfig.floorDecay : liveconfig.airDecay;
				moveVel.x = Mathf.MoveTowards(moveVel.x, target, rate * dt_f);
			}
			else
			{
				float rate = liveconfig.allowCtrl > 0f
					? (grounded ? liveconfig.floorDec : liveconfig.airDec)
					: (grounded ? liveconfig.floorFriction : liveconfig.airFriction);
				moveVel.x = Mathf.MoveTowards(moveVel.x, 0f, rate * dt_f);
			}

			Vector2 jumpVel = hasJumps ? jumps.JumpVel : Vector2.zero;
			// A jump that flies by its own velocity (a launch) carries its own gravity; one that sets moveVel (a held
			// jump) rises against gravity, which ends it at its height.
			if (!grounded && jumpVel == Vector2.zero)
			{
				float g = moveVel.y > 0f ? Mathf.Max(liveconfig.gravity - liveconfig.antigravity, 0f) : liveconfig.gravity;
				moveVel.y = Mathf.MoveTowards(moveVel.y, -liveconfig.fallSpeed * liveconfig.fallSpeedMultiplier, g * dt_f);
			}
			else if (grounded && moveVel.y < 0f)
			{
				moveVel.y = 0f;
			}

			alterVel.x *= Mathf.Pow(alterFalloff.x, dt);
			alterVel.y *= Mathf.Pow(alterFalloff.y, dt);
			Vector2 travel = (moveVel + jumpVel + alterVel) * dt_f + forcedMovement + Vector2.right * (pushMovement + slideX);
			if (hasAnim)
				travel += Vector2.Scale(anim.lastRootAnim, liveconfig.rootMotionMult);
			forcedMovement = Vector2.zero;
			pushMovement = 0f;
			slideX = 0f;

			// The parent is a copy taken on landing; the stage holds where the line is this frame,
			// and a line switched off since then drops the agent.
			if (MovementState.grounded)
			{
				StageLine live = context.stage.GetStageLine(MovementState.parent.order_added);
				if (live.Active)
					MovementState.parent = live;
				else
					LeaveParent();
			}
			MovementState.TrackParent(context.stage, this);
			if (MovementState.grounded && travel.y > 0f)
				LeaveParent();
			// The line just left is ignored for landing only for some frames (prevparentcounter counts them), so a
			// jump lands back on the floor it left.
			if (!MovementState.grounded && MovementState.prevparent.order_added >= 0 && ++MovementState.prevparentcounter > 10)
				MovementState.prevparent = StageLine.Default;
			SetQuad();
			if (liveconfig.disableCollision)
			{
				MovementState.worldPos += travel;
				MovementState.currentQuad.Move(travel);
			}
			else
			{
				Move(travel);
			}
			lastFrameMovement = MovementState.worldPos - start;
			SyncPosition();
		}

		/// <summary>
		/// Moves in steps no longer than the quad is thick, so a fast agent cannot pass through a
		/// thin line.
		/// </summary>
		void Move(Vector2 travel)
		{
			float step = Mathf.Max(MovementState.currentQuad.ThicknessInDir(travel.normalized), 0.25f);
			int guard = 64;
			do
			{
				Vector2 forward = travel.magnitude > step ? travel.normalized * step : travel;
				MovementState.moveDir = forward != Vector2.zero ? forward.normalized : Vector2.zero;
				MovementState.moveBy = forward;
				context.stage.PerformMovement(ref MovementState, this);
				travel -= forward;
			}
			while (travel != Vector2.zero && --guard > 0);
			MovementState.FillWallInfo(context.stage);
		}

		/// <summary>
		/// A diamond minColW wide and minColH tall standing on worldPos.
		/// </summary>
		void SetQuad()
		{
			Vector2 bottom = MovementState.worldPos;
			Vector2 mid = bottom + Vector2.up * liveconfig.minColH * 0.5f;
			Vector2 half = Vector2.right * liveconfig.minColW * 0.5f;
			MovementState.currentQuad.Set(bottom + Vector2.up * liveconfig.minColH, bottom, mid - half, mid + half);
		}

		void SyncPosition()
		{
			Vector3 pos = MovementState.worldPos;
			if (hasBones && bones.posBone != null)
			{
				pos.z = bones.posBone.position.z;
				bones.posBone.position = pos;
			}
			else
			{
				pos.z = transform.position.z;
				transform.position = pos;
			}
		}
	}
}
