/*
 * Caches every optional component of an agent and drives them through their whole life. Awake and
 * Initiate find the components. Initiate then registers the agent with its GameInstance and
 * prepares each component in a fixed order, and the Update methods run the per-frame phases.
 * CopyStateAssumeSamePrefab overwrites this agent's state from another, and DestroyCleanUp or
 * RemovedFromContext release it. Every call checks its component for null, so an agent without a
 * component simply skips that component's work.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// The hub on every agent (fighter, stage, item, projectile, ball): identity and teams, the time
	/// steps after lag, lookups of its components, and the per-phase updates GameInstance.DoFrame
	/// runs. Components are found once in Initiate and attached to this agent and its context.
	/// </summary>
	public class GameAgent : MonoBehaviour
	{
		/// <summary>
		/// Turned into gameUID by SetupGameUID through GameIDs.GetId.
		/// </summary>
		public string GameUniqueIdentifier;
		public int AgentSorting;
		public GameAgentBankBank spawnAgents = new GameAgentBankBank();

		/// <summary>
		/// -1 when the agent has no order. DestroyCleanUp calls UnGrab only when this is 0 or more,
		/// and crowd push and CPU info report it as the agent's index.
		/// </summary>
		[System.NonSerialized]
		public int addedToContextOrder = -1;
		/// <summary>
		/// -1 for no player. IsPlayerCharacter also needs a controls component.
		/// </summary>
		[System.NonSerialized]
		public int playerIndex = -1;
		[System.NonSerialized]
		public int gameteam = -1;
		/// <summary>
		/// Set through ConfigMessageAgent and copied on rollback; the same applies to defendteam.
		/// </summary>
		[System.NonSerialized]
		public int attackteam = -1;
		[System.NonSerialized]
		public int defendteam = -1;
		/// <summary>
		/// Cleared by Initiate and by StateMachineReset, so a respawn request lasts only while the
		/// move that made it runs.
		/// </summary>
		[System.NonSerialized]
		public bool pleaseRespawn;
		[System.NonSerialized]
		public bool destroyAfterFrame;

		/// <summary>
		/// Lag is kept separately for state and movement, so UpdateDT can slow one without the
		/// other.
		/// </summary>
		public LagUpdate lagState = new LagUpdate();
		public LagUpdate lagMovement = new LagUpdate();

		/// <summary>
		/// Steps in frames (1 = one 60 Hz frame) after lag; the _f values are the same in seconds.
		/// </summary>
		[System.NonSerialized]
		public float state_dt;
		[System.NonSerialized]
		public float state_dt_f;
		[System.NonSerialized]
		public float move_dt;
		[System.NonSerialized]
		public float move_dt_f;

		private uint gameUID;
		private GameInstance context;
		/// <summary>
		/// Stored so that Initiate can re-apply it after PrepareFX, even when SetFXSpawnType ran
		/// before the FX component was found.
		/// </summary>
		private FXHandler.SpawnType fxSpawnType;

		private GameAgentMovement movement;
		private GameAgentBones bones;
		private GameAgentCombat combat;
		private GameAgentGrabs grabs;
		private GameAgentSports sports;
		private GameAgentStage stageAgent;
		private GameAgentSkins skins;
		private GameAgentStandardInput standardInput;
		private GameAgentStateMachine stateMachine;
		private GameAgentAnimation anim;
		private GameAgentAttack attack;
		private GameAgentHurtset hurtset;
		private GameAgentData data;
		private GameAgentJumps jumps;
		private GameAgentFX fx;
		private GameAgentSFX sfx;
		private GameAgentColors colors;
		private GameAgentCustomCalls customCalls;
		private GameAgentCameraInfo cameraInfo;
		private GameAgentControls controls;
		private GameAgentCPU cpu;
		private GameAgentPhysicsDecor decor;
		private GameAgentItemInfo itemInfo;
		/// <summary>
		/// Both start empty, so the loops over them work before FindComponents has run.
		/// </summary>
		private GameAgentReady[] readies = new GameAgentReady[0];
		private AttachedGameAgent[] attached = new AttachedGameAgent[0];
		/// <summary>
		/// The position from the last UpdateEnvFX call. Initiate resets it and rollback copies it.
		/// </summary>
		private Vector2 lastEnvPos;

		public GameInstance Context
		{
			get { return context; }
		}

		public uint GameUID
		{
			get { return gameUID; }
		}

		public void SetGameUID(uint uid)
		{
			gameUID = uid;
		}

		public void SetupGameUID()
		{
			gameUID = GameIDs.GetId(GameUniqueIdentifier);
		}

		public void AssignContext(GameInstance ctx)
		{
			context = ctx;
		}

		public bool IsPlayerCharacter
		{
			get { return playerIndex >= 0 && controls != null; }
		}

		/// <summary>
		/// 1 facing right, -1 facing left.
		/// </summary>
		public int ForwardDir
		{
			// Without a movement component the agent always faces right.
			get { return movement != null && movement.direction == GameAgentMovement.Direction.Left ? -1 : 1; }
		}

		public bool Grounded
		{
			get { return movement != null && movement.MovementState.grounded; }
		}

		public float Weight
		{
			get { return combat != null ? combat.liveconfig.weight : 0f; }
		}

		public float Damage
		{
			get { return combat != null ? combat.DamageTaken : 0f; }
		}

		public bool StateCanceled
		{
			get { return stateMachine != null && stateMachine.StateCanceled; }
		}

		public bool CurrentlyCancellingState
		{
			get { return stateMachine != null && stateMachine.CurrentlyCancellingState; }
		}

		/// <summary>
		/// Falls back from movement to the position bone, then to the transform, so every agent has
		/// a position.
		/// </summary>
		public Vector3 GetPosition()
		{
			if (movement != null)
				return movement.WorldPos;
			if (bones != null && bones.posBone != null)
				return bones.posBone.position;
			return transform.position;
		}

		/// <summary>
		/// Here the bone wins over movement, the reverse of GetPosition's order.
		/// </summary>
		public Vector3 GetCenter()
		{
			if (bones != null && bones.centerBone != null)
				return bones.centerBone.position;
			if (movement != null)
				return movement.MovementState.currentQuad.mid;
			return GetPosition();
		}

		public float GetCenterHeight()
		{
			// For example, a center at y 1.5 and a position at y 0.5 give a height of 1.
			return GetCenter().y - GetPosition().y;
		}

		/// <summary>
		/// Finds the components, adds the agent to its context (without re-sorting when copying a
		/// state for rollback) and prepares every component. Attack, data, FX, SFX, colors,
		/// animation, jumps and custom calls come before the state machine, since its actions
		/// resolve their ids through them.
		/// </summary>
		public void Initiate(bool recycled = false, bool copying = false)
		{
			// Finds the components again, so Initiate does not depend on Awake having run.
			FindComponents();
			if (copying)
				context.IncorporateAgentNoSort(this);
			else
				context.IncorporateAgent(this);
			// Attached parts are linked only after the agent is in its context, so they can reach
			// both.
			for (int i = 0; i < attached.Length; i++)
				attached[i].AttachToAgentInContext(this, context);

			// Clears lag, the time steps and the destroy and respawn flags left from any earlier
			// life of a recycled agent.
			lagState.ResetLag();
			lagMovement.ResetLag();
			state_dt = state_dt_f = move_dt = move_dt_f = 0f;
			destroyAfterFrame = false;
			pleaseRespawn = false;

			if (bones != null) bones.PrepareBones();
			if (movement != null) movement.PrepareMovement();
			if (controls != null) controls.PrepareControls();
			if (attack != null) attack.PrepareAttack();
			if (hurtset != null) hurtset.PrepareHurtset();
			if (data != null) data.PrepareData();
			if (fx != null) { fx.PrepareFX(); fx.SetSpawnType(fxSpawnType); }
			if (sfx != null) sfx.PrepareSFX();
			if (colors != null) colors.PrepareColors();
			if (anim != null) anim.PrepareAnimation();
			// Jumps are prepared in two passes: this one before the state machine, and
			// PrepareJumps after it.
			if (jumps != null) jumps.PrepareJumpsPreMoveset(recycled);
			if (customCalls != null) customCalls.PrepareCustomCalls(recycled);
			if (combat != null) combat.PrepareCombat();
			if (grabs != null) grabs.PrepareGrabs();
			if (sports != null) sports.PrepareSports();
			if (stageAgent != null) stageAgent.PrepareStage();
			if (stateMachine != null) stateMachine.PrepareStateMachine(recycled);
			if (standardInput != null) standardInput.PrepareStandardInput();
			if (jumps != null) jumps.PrepareJumps();
			// The second custom-calls pass runs once the state machine has registered its states.
			if (customCalls != null) customCalls.PrepareCustomCallsPostStateMachine(recycled);
			if (cameraInfo != null) cameraInfo.Prepare();
			if (cpu != null) cpu.PrepareCPU();
			if (decor != null) decor.Prepare();
			// The moveset's OnInitiate auto move puts an agent that nothing else starts (items, spawns) in its state.
			if (stateMachine != null) stateMachine.DoAllActionsInState(stateMachine.GetStateId(GameAgentStateMachine.OnInitiateKey));
			// Starting from the current position keeps the first UpdateEnvFX from drawing a path
			// from an old location.
			lastEnvPos = GetPosition();
		}

		// GameMode reaches bones, controls and colors between Instantiate and Initiate.
		void Awake()
		{
			FindComponents();
		}

		// An agent spawned into an inactive game (the online runner's hidden copy) has not woken yet when GameMode
		// reaches its components.
		private bool componentsFound;

		/// <summary>
		/// Only the TryGet calls for bones, colors, controls and CPU use this. The other lookups
		/// return whatever is cached, which is null before FindComponents.
		/// </summary>
		private void FindComponentsOnce()
		{
			if (!componentsFound)
				FindComponents();
		}

		private void FindComponents()
		{
			// Set first, so a repeated FindComponentsOnce call does nothing even while the lookups
			// below run.
			componentsFound = true;
			movement = GetComponent<GameAgentMovement>();
			bones = GetComponent<GameAgentBones>();
			combat = GetComponent<GameAgentCombat>();
			grabs = GetComponent<GameAgentGrabs>();
			sports = GetComponent<GameAgentSports>();
			stageAgent = GetComponent<GameAgentStage>();
			skins = GetComponent<GameAgentSkins>();
			standardInput = GetComponent<GameAgentStandardInput>();
			stateMachine = GetComponent<GameAgentStateMachine>();
			anim = GetComponent<GameAgentAnimation>();
			attack = GetComponent<GameAgentAttack>();
			hurtset = GetComponent<GameAgentHurtset>();
			data = GetComponent<GameAgentData>();
			jumps = GetComponent<GameAgentJumps>();
			fx = GetComponent<GameAgentFX>();
			sfx = GetComponent<GameAgentSFX>();
			colors = GetComponent<GameAgentColors>();
			customCalls = GetComponent<GameAgentCustomCalls>();
			cameraInfo = GetComponent<GameAgentCameraInfo>();
			controls = GetComponent<GameAgentControls>();
			cpu = GetComponent<GameAgentCPU>();
			// Decor and readies are searched in child objects as well; the other components must
			// sit on this object.
			decor = GetComponentInChildren<GameAgentPhysicsDecor>();
			itemInfo = GetComponent<GameAgentItemInfo>();
			readies = GetComponentsInChildren<GameAgentReady>();
			attached = GetComponents<AttachedGameAgent>();
		}

		public void SetFXSpawnType(FXHandler.SpawnType spawn)
		{
			fxSpawnType = spawn;
			if (fx != null)
				fx.SetSpawnType(spawn);
		}

		/// <summary>
		/// An agent with no ready components counts as prepared.
		/// </summary>
		public bool AgentFullyPrepared()
		{
			for (int i = 0; i < readies.Length; i++)
			{
				if (!readies[i].Ready())
					return false;
			}
			return true;
		}

		public void UpdateDT(float dt)
		{
			// Each lag tracker turns the raw frame step into that channel's step.
			state_dt = lagState.UpdLag(dt);
			move_dt = lagMovement.UpdLag(dt);
			// Movement may lengthen its own step by an amount it computes from move_dt; the result
			// is added after lag.
			if (movement != null)
				move_dt += movement.TakeIncreaseMoveDT(move_dt);
			// Both _f values are the steps scaled by GameRules.frame, taken after the movement
			// increase.
			state_dt_f = state_dt * GameRules.frame;
			move_dt_f = move_dt * GameRules.frame;
		}

		public void UpdateCPU()
		{
			if (cpu != null)
				cpu.UpdateCPU();
		}

		/// <summary>
		/// Input, then the state machine with its active actions and timers around the move's
		/// timeline, then animation, attack and hurt boxes.
		/// </summary>
		public void UpdateState()
		{
			if (controls != null)
				controls.UpdateInputBuffer();
			if (data != null)
				data.UpdateTimers();
			if (stateMachine != null)
			{
				// A cancel during this tick skips the rest of the old move's phases.
				stateMachine.NotStateCanceled();
				// The state machine's action hooks run around input and the state update in a
				// fixed order: pre-input, input, pre-state, action timers, state, extra input
				// check, post-state.
				stateMachine.UpdAA_PreInput();
				if (standardInput != null)
					standardInput.UpdateStandardInput();
				stateMachine.UpdAA_PreState();
				stateMachine.UpdActionTimers();
				stateMachine.UpdateState();
				if (standardInput != null)
					standardInput.UpdateExtraInputCheck();
				stateMachine.UpdAA_PostState();
			}
			// Animation runs after the state update so it shows this frame's move, and the attack
			// and hurt boxes follow the animated pose.
			if (anim != null)
				anim.UpdateAnimation();
			if (bones != null)
				bones.SetConfigRotations();
			if (stateMachine != null)
				stateMachine.UpdAA_PostAnim();
			if (attack != null)
				attack.UpdateAttack();
			if (hurtset != null)
				hurtset.UpdateHurtset();
			if (colors != null)
				colors.UpdateColors();
			if (sfx != null)
				sfx.UpdateSFXTimelines();
		}

		public void UpdateStage()
		{
			if (stageAgent != null)
				stageAgent.UpdateStageAgent();
		}

		public void UpdateMovement()
		{
			if (movement != null)
				movement.UpdateMovement();
		}

		public void UpdateGrabs()
		{
			if (grabs != null)
				grabs.UpdateGrabs();
		}

		/// <summary>
		/// The bounding boxes are refreshed before combat resolves, so combat tests this frame's
		/// boxes.
		/// </summary>
		public void UpdateCombat()
		{
			if (attack != null)
				attack.UpdateBBox();
			if (hurtset != null)
				hurtset.UpdateBBox();
			if (combat != null)
				combat.UpdateCombat();
		}

		public void UpdateFX()
		{
			if (fx != null)
				fx.UpdateFX();
		}

		public void UpdateLocalFXOnly()
		{
			// Local effects step by state_dt_f, so state lag slows them too.
			if (fx != null)
				fx.fx.UpdLocalFX(state_dt_f);
		}

		public void StoreFXDT()
		{
			// Stores the frame-based state_dt, not state_dt_f; UpdateStoredFXDT uses it later.
			if (fx != null)
				fx.fx.StoreDT(state_dt);
		}

		public void UpdateStoredFXDT()
		{
			if (fx != null)
				fx.fx.UpdateStoredDT();
		}

		public void UpdatePost()
		{
			// Decor is told whether a hurtset exists, along with the hurtset itself and the
			// current center.
			if (decor != null)
				decor.UpdateDecor(state_dt_f, hurtset != null, hurtset, GetCenter());
			if (sports != null)
				sports.UpdateSports();
		}

		/// <summary>
		/// Hands the path the agent moved this frame to the environment effects (splashes, grass).
		/// </summary>
		public void UpdateEnvFX(GameEnvironmentFX envfx)
		{
			// Only x and y are used. A segment is added only when the agent moved and has a
			// movement component, but lastEnvPos is updated either way.
			Vector2 pos = GetPosition();
			if (movement != null && pos != lastEnvPos)
				envfx.AddMovement(new LineMath.LineSegment(lastEnvPos, pos), movement.LastFrameMovement.normalized);
			lastEnvPos = pos;
		}

		/// <summary>
		/// Steps animation and effects only, for the posed fighters of the results screen.
		/// </summary>
		public void UpdateResultsView(float dt)
		{
			// Sets the step directly and skips lag, because the results screen has no game timing.
			state_dt = dt;
			state_dt_f = dt * GameRules.frame;
			if (anim != null)
				anim.UpdAnimOnly();
			if (fx != null)
				fx.UpdateFX();
		}

		public int RegisterStateAction(StateAction sa)
		{
			// Returns -1 when there is no state machine; FireRegisteredStateAction then does
			// nothing.
			if (stateMachine == null)
				return -1;
			return stateMachine.RegisterStateAction(sa);
		}

		public void FireRegisteredStateAction(int reg)
		{
			if (stateMachine != null)
				stateMachine.FireRegisteredStateAction(reg);
		}

		/// <summary>
		/// Called by the state machine on a hard cancel: per-move settings go back to the agent's
		/// own configuration, and a respawn request (made by the move that is left) is dropped.
		/// </summary>
		public void StateMachineReset()
		{
			pleaseRespawn = false;
			if (attack != null)
				attack.ResetAttackConfig();
			if (movement != null)
				movement.ResetConfig();
			if (bones != null)
				bones.ResetConfig();
			if (combat != null)
				combat.ResetConfig();
			if (grabs != null)
				grabs.ResetConfig();
			if (cameraInfo != null)
				cameraInfo.ResetConfig();
			if (colors != null)
				colors.ClearInStateColors();
			if (jumps != null)
				jumps.StopAllJumps();
		}

		public void ConfigMessageAgent(GameAgentCombat.ConfigureMessage cm)
		{
			// Each field changes only when its set flag is on, so a message can change, say, the
			// direction alone; combat always gets the whole message.
			if (cm.setPlayerIndex) playerIndex = cm.playerIndex;
			if (cm.setAttackTeam) attackteam = cm.attackTeam;
			if (cm.setDefendTeam) defendteam = cm.defendTeam;
			if (cm.setDirection && movement != null) movement.SetDirection(cm.direction);
			if (combat != null) combat.Configure(cm);
		}

		public void CombatMessageAgent(GameAgentCombat.CombatMessage cm)
		{
			if (combat != null)
				combat.ReceiveCombatMessage(cm);
		}

		/// <summary>
		/// The dictionary form of a combat message: "CmbRes" holds the result and "listofhits" and
		/// "listofhurts" the hits, as GameRules.Keys names them.
		/// </summary>
		public void MessageAgent(Dictionary<string, object> message)
		{
			var cm = new GameAgentCombat.CombatMessage();
			object o;
			// A missing result, or one of another type, leaves the default result in place.
			if (message.TryGetValue(GameRules.Keys.CombatResult, out o) && o is CombatFate.EndResult)
				cm.result = (CombatFate.EndResult)o;
			cm.hitlist = ToHits(message, GameRules.Keys.ListOfHits);
			cm.hurtlist = ToHits(message, GameRules.Keys.ListOfHurts);
			// The counts come from the filtered lists: a listofhits of 3 entries with one that is
			// not a HitInWorld gives hits = 2.
			cm.hits = cm.hitlist.Count;
			cm.hurts = cm.hurtlist.Count;
			CombatMessageAgent(cm);
		}

		private static List<CombatFate.HitInWorld> ToHits(Dictionary<string, object> message, string key)
		{
			// Always returns a list, which is empty when the key is missing or holds no
			// List<object>.
			var list = new List<CombatFate.HitInWorld>();
			object o;
			if (message.TryGetValue(key, out o) && o is List<object> l)
			{
				foreach (var e in l)
				{
					if (e is CombatFate.HitInWorld h)
						list.Add(h);
				}
			}
			return list;
		}

		public void AddPushMovement(float push)
		{
			if (movement != null)
				movement.AddPushMovement(push);
		}

		public CrowdPush.PushData GetCrowdPushData()
		{
			if (movement == null)
				return new CrowdPush.PushData(false, false, addedToContextOrder, GetCenter(), 0f, 0f, 0f, false, move_dt_f);
			var lc = movement.liveconfig;
			var ms = movement.MovementState;
			// An agent pushes only if crowd pushing is on and neither collision nor movement is
			// disabled.
			bool pushing = lc.crowdPushing && !lc.disableCollision && !lc.disableMovement;
			return new CrowdPush.PushData(pushing, lc.crowdPushingFromLedge, addedToContextOrder, GetCenter(), lc.crowdPushRadius,
				lc.crowdPushWeight, movement.moveVel.x, ms.atEdge != 0, move_dt_f);
		}

		public GameCPUInfo.ReducedAgent GetReducedInfo()
		{
			var ra = new GameCPUInfo.ReducedAgent
			{
				orderIndex = addedToContextOrder,
				player = IsPlayerCharacter,
				playerAlive = IsPlayerCharacter,
				playerIndex = playerIndex,
				attackTeam = attackteam,
				defendTeam = defendteam,
				gameTeam = gameteam,
				move_dt = move_dt,
				dir = ForwardDir,
				item = itemInfo != null,
				sportsball = sports != null && sports.isBall,
				hurtbox = AABB2D.Default,
				hitbox = AABB2D.Default,
			};
			if (combat != null)
			{
				ra.projectile = combat.IsProjectile;
				ra.canGrab = combat.liveconfig.getgrabbed;
			}
			if (hurtset != null && hurtset.hasBBox)
			{
				ra.hasHurtbox = true;
				ra.hurtbox = hurtset.Bbox;
			}
			if (attack != null && attack.hasBBox)
			{
				ra.hasHitbox = true;
				ra.hitbox = attack.Bbox;
				ra.grabbing = attack.HasGrabbingHitbox();
			}
			if (movement != null)
			{
				ra.moveVel = movement.moveVel;
				ra.gravity = movement.liveconfig.gravity;
				ra.crowding = movement.liveconfig.crowdPushing;
			}
			return ra;
		}

		public GameCPUInfo.ItemInfo GetItemInfo()
		{
			// An agent without item info gets a default ItemInfo instead of null.
			return itemInfo != null ? itemInfo.info : new GameCPUInfo.ItemInfo();
		}

		public OnlineGameRunner.GameAgentSyncPrint GetSyncPrint()
		{
			return new OnlineGameRunner.GameAgentSyncPrint
			{
				state = stateMachine != null ? stateMachine.CurrentStateId : 0,
				pos = GetPosition()
			};
		}

		public void CopyStateAssumeSamePrefab(GameAgent other)
		{
			// Copies identity, lag and time steps, then each component's state from the matching
			// component of other. The context, gameUID and component references stay this agent's
			// own.
			playerIndex = other.playerIndex;
			gameteam = other.gameteam;
			attackteam = other.attackteam;
			defendteam = other.defendteam;
			pleaseRespawn = other.pleaseRespawn;
			destroyAfterFrame = other.destroyAfterFrame;
			addedToContextOrder = other.addedToContextOrder;
			lagState.CopyState(other.lagState);
			lagMovement.CopyState(other.lagMovement);
			state_dt = other.state_dt;
			state_dt_f = other.state_dt_f;
			move_dt = other.move_dt;
			move_dt_f = other.move_dt_f;
			lastEnvPos = other.lastEnvPos;
			// Each copy runs only when this agent has the component, and it passes other's
			// component of the same kind.
			if (movement != null) movement.CopyState(other.movement);
			if (bones != null) bones.CopyState(other.bones);
			if (combat != null) combat.CopyState(other.combat);
			if (grabs != null) grabs.CopyState(other.grabs);
			if (sports != null) sports.CopyState(other.sports);
			if (stageAgent != null) stageAgent.CopyState(other.stageAgent);
			if (stateMachine != null) stateMachine.CopyState(other.stateMachine);
			if (anim != null) anim.CopyState(other.anim);
			if (attack != null) attack.CopyState(other.attack);
			if (hurtset != null) hurtset.CopyState(other.hurtset);
			if (data != null) data.CopyState(other.data);
			if (jumps != null) jumps.CopyState(other.jumps);
			if (colors != null) colors.CopyState(other.colors);
			if (sfx != null) sfx.CopyState(other.sfx);
			if (cameraInfo != null) cameraInfo.CopyState(other.cameraInfo);
		}

		public void WhenRecycled()
		{
			if (stateMachine != null) stateMachine.WhenRecycled();
			if (bones != null) bones.WhenRecycled();
			if (movement != null) movement.WhenRecycled();
		}

		/// <summary>
		/// Releases what the agent holds in its context. With recycle set the agent is kept for
		/// reuse, on, as a new one is (the pool's holder hides it), and its moveset's registrations
		/// (state actions, jumps, custom calls), which a recycled Initiate keeps, stay; otherwise
		/// its object is switched off and destroyed.
		/// </summary>
		public void DestroyCleanUp(bool recycle)
		{
			if (stageAgent != null) stageAgent.DestroyCleanUp();
			// Grabs are released by the agent's order index, so this must run while
			// addedToContextOrder is still set.
			if (context != null && addedToContextOrder >= 0)
				context.grabindex.UnGrab(addedToContextOrder);
			// Components with moveset registrations are cleaned only when not recycling; the rest
			// are cleaned every time.
			if (stateMachine != null && !recycle) stateMachine.DestroyCleanUp();
			if (controls != null && !recycle) controls.DestroyCleanUp();
			if (attack != null) attack.DestroyCleanUp();
			if (hurtset != null) hurtset.DestroyCleanUp();
			if (jumps != null && !recycle) jumps.DestroyCleanUp();
			if (fx != null) fx.DestroyCleanup();
			if (sfx != null) sfx.DestroyCleanUp();
			if (anim != null) anim.DestroyCleanup();
			if (customCalls != null && !recycle) customCalls.DestroyCleanup();
			if (cameraInfo != null) cameraInfo.DestroyCleanUp();
			for (int i = 0; i < attached.Length; i++)
				attached[i].DereferenceAgentAndContext();
			if (!recycle)
			{
				// The object is switched off at once, because Unity's Destroy takes effect only at
				// the end of the frame.
				gameObject.SetActive(false);
				Destroy(gameObject);
			}
		}

		public void RemovedFromContext()
		{
			// The context is cleared after cleanup, because cleanup still uses it to release
			// grabs.
			DestroyCleanUp(false);
			context = null;
		}

		/// <summary>
		/// Each TryGet returns the cached reference and whether it exists; the ones that call
		/// FindComponentsOnce first also work before Awake.
		/// </summary>
		public bool TryGetMovement(out GameAgentMovement c) { c = movement; return c != null; }
		public bool TryGetBones(out GameAgentBones c) { FindComponentsOnce(); c = bones; return c != null; }
		public bool TryGetCombat(out GameAgentCombat c) { c = combat; return c != null; }
		public bool TryGetGrabs(out GameAgentGrabs c) { c = grabs; return c != null; }
		public bool TryGetSports(out GameAgentSports c) { c = sports; return c != null; }
		public bool TryGetStage(out GameAgentStage c) { c = stageAgent; return c != null; }
		public bool TryGetSkins(out GameAgentSkins c) { c = skins; return c != null; }
		public bool TryGetStandardInput(out GameAgentStandardInput c) { c = standardInput; return c != null; }
		public bool TryGetStateMachine(out GameAgentStateMachine c) { c = stateMachine; return c != null; }
		public bool TryGetAnim(out GameAgentAnimation c) { c = anim; return c != null; }
		public bool TryGetAttack(out GameAgentAttack c) { c = attack; return c != null; }
		public bool TryGetHurtset(out GameAgentHurtset c) { c = hurtset; return c != null; }
		public bool TryGetData(out GameAgentData c) { c = data; return c != null; }
		public bool TryGetJumps(out GameAgentJumps c) { c = jumps; return c != null; }
		public bool TryGetFX(out GameAgentFX c) { c = fx; return c != null; }
		public bool TryGetSFX(out GameAgentSFX c) { c = sfx; return c != null; }
		public bool TryGetColors(out GameAgentColors c) { FindComponentsOnce(); c = colors; return c != null; }
		public bool TryGetCustomCalls(out GameAgentCustomCalls c) { c = customCalls; return c != null; }
		public bool TryGetCameraInfo(out GameAgentCameraInfo c) { c = cameraInfo; return c != null; }
		public bool TryGetControls(out GameAgentControls c) { FindComponentsOnce(); c = controls; return c != null; }
		public bool TryGetCPU(out GameAgentCPU c) { FindComponentsOnce(); c = cpu; return c != null; }
		public bool TryGetDecor(out GameAgentPhysicsDecor c) { c = decor; return c != null; }
		public bool TryGetItemInfo(out GameAgentItemInfo c) { c = itemInfo; return c != null; }
	}
}
