/*
 * Runs an agent through states loaded from serialized layers, looked up by string id. Each tick,
 * the optional hook states OnTick, current-state Execute and OnPostTick run in that order;
 * OnPreMovement and OnLand run from PreMovement and the landing callback. Actions are registered
 * once, then fired by index from active actions, timers, movement callbacks and cancel hooks.
 * CancelToState fires the cancel hooks, clears per-state work and enters the new state. The
 * stateCanceled flag stops every loop mid-tick once a cancel has happened. Lock flags queue
 * actions and timers added while their lists are being iterated.
 */
using System.Collections.Generic;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
	public class GameAgentStateMachine : AttachedGameAgent {
		public const string EntranceId = "entrance";
		public const string IdleMoveId = "idle";

		public const string HitlagMoveID = "hitlag";
		public const string FlyMoveID = "launch";
		public const string FlinchMoveID = "flinch";
		public const string ReboundMoveID = "rebound";
		public const string GrabEdgeMoveID = "edge-grab";
		public const string DeadMoveID = "dead";
		public const string DieTopMoveID = "dietop";
		public const string DieBottomMoveID = "diebottom";
		public const string DieRightMoveID = "dieright";
		public const string DieLeftMoveID = "dieleft";
		public const string DieBoxMoveID = "diebox";
		public const string DieEnemyMoveID = "dieenemy";
		public const string DieWhileGrabbedID = "diegrabbed";
		public const string RespawnMoveId = "respawn";

		public const string GrabbingMoveId = "hold-idle";
		public const string GrabbedMoveId = "grabbed";
		public const string GrabbedStruggleId = "grabbedstruggle";
		public const string GrabbedFlinchId = "grabbedflinch";
		public const string GrabbedTossId = "grabbedtoss";

		public const string WinnerId = "winner";
		public const string LoserId = "loser";
		public const string ArcadeEndingId = "ending";
		public const string DrawId = "draw";

		/// <summary>
		/// Lookup set of the built-in move ids declared above.
		/// </summary>
		public static readonly HashSet<string> commonMoves = new HashSet<string>() {
			EntranceId,
			IdleMoveId,
			HitlagMoveID,
			FlyMoveID,
			FlinchMoveID,
			ReboundMoveID,
			GrabEdgeMoveID,
			DeadMoveID,
			DieTopMoveID,
			DieBottomMoveID,
			DieLeftMoveID,
			DieRightMoveID,
			DieWhileGrabbedID,
			DieBoxMoveID,
			DieEnemyMoveID,
			RespawnMoveId,
			GrabbingMoveId,
			GrabbedMoveId,
			GrabbedStruggleId,
			GrabbedFlinchId,
			GrabbedTossId,
			WinnerId,
			LoserId,
			DrawId,
			ArcadeEndingId
		};

		public const string OnInitiateKey = "OnInitiate";
		public const string OnBeginKey = "OnBegin";
		public const string OnLandKey = "OnLand";
		public const string OnTickKey = "OnTick";
		public const string OnPostTickKey = "OnPostTick";
		public const string OnPreMovementKey = "OnPreMovement";
		public const string OnEndKey = "OnEnd";
		public const string OnWinKey = "winner";
		public const string OnDrawKey = "draw";
		public const string OnWinBGKey = "winidle";
		public const string OnLoseKey = "lose";

		/// <summary>
		/// Lookup set of the hook state names; only OnTick, OnPostTick, OnPreMovement and OnLand
		/// are resolved to indices in PrepareStateMachine.
		/// </summary>
		public static readonly HashSet<string> autoMoves = new HashSet<string>() {
			OnInitiateKey,
			OnBeginKey,
			OnLandKey,
			OnTickKey,
			OnPostTickKey,
			OnPreMovementKey,
			OnEndKey,
			OnWinKey,
			OnDrawKey,
			OnWinBGKey,
			OnLoseKey
		};

		//state machine defn
		[SerializeField]
		TextAsset[] stateLayers;
		[SerializeField]
		string[] tagsDefault;
		/// <summary>
		/// Maps a state id to its index in states and id_states; if an id repeats across layers,
		/// the later entry's index wins.
		/// </summary>
		private Dictionary<string, int> stateIdDict = new Dictionary<string, int>();


		/// <summary>
		/// id_states and states are parallel arrays sharing one index.
		/// </summary>
		private IdState[] id_states;
		private AgentState[] states;
		/// <summary>
		/// Set true when a cancel completes; every update loop checks it so work from the old state
		/// stops. DoAllActionsInState and NotStateCanceled clear it.
		/// </summary>
		private bool stateCanceled;
		private bool currentlyCancelingState;
		/// <summary>
		/// Blocks nested cancels while on-cancel actions are firing.
		/// </summary>
		private bool lockCancel;
		/// <summary>
		/// Both ids are -11 until the first state is entered, which is distinct from the -1 that
		/// GetStateId returns for an unknown name.
		/// </summary>
		private int previousStateId;
		private int currentStateId;
		private int currentState;
		public int PreviousStateId { get { return previousStateId; } }
		public int CurrentStateId { get { return currentStateId; } }
		/// <summary>
		/// Reports 0 while no state is active.
		/// </summary>
		public float CurrentStateFrame { get { if (currentState <= -1) return 0.0f; return states[currentState].ElapsedFrames; } }
		public bool StateCanceled { get { return stateCanceled; } }
		public bool CurrentlyCancellingState { get { return currentlyCancelingState; } }

		private bool lockActiveActions;
		protected bool lockActionTimers;
		/// <summary>
		/// An action's index is its registration order; the separate count bounds
		/// FireRegisteredStateAction.
		/// </summary>
		private List<StateAction> registeredStateActions = new List<StateAction>();
		private int registeredStateActionsCount;
		private List<ActiveAction> activeActions = new List<ActiveAction>();
		private Queue<ActiveAction> queuedActions = new Queue<ActiveAction>();
		private List<ActionTimer> actionTimers = new List<ActionTimer>();
		private Queue<ActionTimer> queuedTimers = new Queue<ActionTimer>();

		/// <summary>
		/// Hook state indices; they stay -1 when the layers define no such state, and
		/// DoAllActionsInState ignores -1.
		/// </summary>
		private int onTickAutoIndex = -1;
		private int onPostTickAutoIndex = -1;
		private int onPreMovementAutoIndex = -1;

		/// <summary>
		/// Per-state movement hooks set by the Set*Action methods; ResetThings clears them on every
		/// hard cancel.
		/// </summary>
		private int onBounceIndex = -1;
		private int onLandIndex = -1;
		private int onLandAutoIndex = -1;
		private int onLeaveEdgeIndex = -1;
		private int onStoppedAtEdgeIndex = -1;

		private GameStage.MovementEvent moveEventInterest;

		private List<OnCancelAction> onCancelActions = new List<OnCancelAction>();

		private bool hasMovement;
		private GameAgentMovement move;

		/// <summary>
		/// A non-recycled call rebuilds the states from the layers, prepares each one and resolves
		/// the hook indices; a recycled call only resets runtime state.
		/// </summary>
		public void PrepareStateMachine(bool recycled) {
			if (!recycled) {
				registeredStateActions.Clear();
				registeredStateActionsCount = 0;

				hasMovement = agent.TryGetMovement(out move);

				//dynamic construction goes here
				id_states = GameParse.ReadSerialMovesetPreloaded(stateLayers);

				states = new AgentState[id_states.Length];
				stateIdDict.Clear();
				for (int i = 0; i < states.Length; i++) {
					//build dictionary
					stateIdDict[id_states[i].id] = i;
					states[i] = id_states[i].state;
				}

				for (int i = 0; i < states.Length; i++)
					states[i].Prepare(agent);

				onTickAutoIndex = GetStateId(OnTickKey);
				onPostTickAutoIndex = GetStateId(OnPostTickKey);
				onPreMovementAutoIndex = GetStateId(OnPreMovementKey);
				onLandAutoIndex = GetStateId(OnLandKey);
			}

			// Runs after onLandAutoIndex is resolved, so an existing OnLand state puts Landed into
			// the event interest.
			ResetThings();

			stateCanceled = false;
			currentlyCancelingState = false;
			lockCancel = false;
			previousStateId = -11;
			currentStateId = -11;
			currentState = -1;
		}

		/// <summary>
		/// The hook indices are cleared before ResetThings, so Landed interest is dropped here.
		/// </summary>
		public void DestroyCleanUp() {
			registeredStateActions.Clear();
			registeredStateActionsCount = 0;

			onTickAutoIndex = -1;
			onPostTickAutoIndex = -1;
			onPreMovementAutoIndex = -1;
			onLandAutoIndex = -1;

			hasMovement = false;
			move = null;

			ResetThings();
		}

		public void WhenRecycled() {
			ResetThings();

			stateCanceled = false;
			currentlyCancelingState = false;
			lockCancel = false;
			previousStateId = -11;
			currentStateId = -11;
			currentState = -1;
		}

		/// <summary>
		/// Copies state and hook indices, and copies the list contents (structs, so by value).
		/// Queued actions and timers are not copied. The active state is copied from other.states
		/// at the same index, so both machines need the same state layout, and copied action
		/// indices refer to this machine's registry.
		/// </summary>
		public void CopyState(GameAgentStateMachine other) {
			stateCanceled = other.stateCanceled;
			currentlyCancelingState = other.currentlyCancelingState;
			lockCancel = other.lockCancel;
			previousStateId = other.previousStateId;
			currentStateId = other.currentStateId;
			currentState = other.currentState;

			if (currentState > -1)
				states[currentState].CopyState(other.states[currentState]);

			lockActiveActions = other.lockActiveActions;
			lockActionTimers = other.lockActionTimers;

			activeActions.Clear();
			activeActions.AddRange(other.activeActions);

			actionTimers.Clear();
			actionTimers.AddRange(other.actionTimers);

			onTickAutoIndex = other.onTickAutoIndex;
			onPostTickAutoIndex = other.onPostTickAutoIndex;
			onPreMovementAutoIndex = other.onPreMovementAutoIndex;
			onBounceIndex = other.onBounceIndex;
			onLandIndex = other.onLandIndex;
			onLandAutoIndex = other.onLandAutoIndex;
			onLeaveEdgeIndex = other.onLeaveEdgeIndex;
			onStoppedAtEdgeIndex = other.onStoppedAtEdgeIndex;
			moveEventInterest = other.moveEventInterest;

			onCancelActions.Clear();
			onCancelActions.AddRange(other.onCancelActions);
		}

		public void ResetThings() {
			lockActiveActions = false;
			lockActionTimers = false;

			activeActions.Clear();
			queuedActions.Clear();

			actionTimers.Clear();
			queuedTimers.Clear();

			onBounceIndex = -1;
			onLandIndex = -1;
			onLeaveEdgeIndex = -1;
			onStoppedAtEdgeIndex = -1;

			onCancelActions.Clear();

			moveEventInterest = GameStage.MovementEvent.None;
			// Landed stays of interest whenever an OnLand state exists, because MovementCallback
			// runs it even with no per-state land action.
			if (onLandAutoIndex >= 0)
				moveEventInterest |= GameStage.MovementEvent.Landed;
		}


		public int GetStateId(string id) {
			int state;
			if (stateIdDict.TryGetValue(id, out state))
				return state;
			else
				return -1;
		}


		/// <summary>
		/// Out-of-range ids give a placeholder, e.g. -11 before any state gives
		/// "UNDEFINED_STATE_-11".
		/// </summary>
		public string GetStateName(int moveId) {
			if (moveId < 0 || moveId >= states.Length)
				return "UNDEFINED_STATE_" + moveId;

			return id_states[moveId].id;
		}


		public string GetInspectStats() {
			return "ActiveActions: " + activeActions.Count + "\nTimedActions: " + actionTimers.Count;
		}

		public void SetBounceAction(int index) {
			onBounceIndex = index;
			moveEventInterest |= GameStage.MovementEvent.Bounce;
		}

		public void SetLandAction(int index) {
			onLandIndex = index;
			moveEventInterest |= GameStage.MovementEvent.Landed;
		}

		public void SetLeaveEdgeAction(int index) {
			onLeaveEdgeIndex = index;
			moveEventInterest |= GameStage.MovementEvent.LeftEdge;
		}

		public void SetStoppedAtEdgeAction(int index) {
			onStoppedAtEdgeIndex = index;
			moveEventInterest |= GameStage.MovementEvent.StoppedAtEdge;
		}

		/// <summary>
		/// Keeps one cancel action per id; setting an existing id replaces its index in place.
		/// </summary>
		public void SetOnCancelAction(int index, string id) {
			int c = onCancelActions.Count;
			for (int i = 0; i < c; i++) {
				if (onCancelActions[i].id == id) {
					onCancelActions[i] = new OnCancelAction(id, index);
					return;
				}
			}

			onCancelActions.Add(new OnCancelAction(id, index));
		}

		/// <summary>
		/// Runs every timeline action of the state at once, ignoring timing, and stops early if one
		/// of them cancels. An out-of-range id, including -1, does nothing and leaves stateCanceled
		/// unchanged.
		/// </summary>
		public void DoAllActionsInState(int id) {
			if (id < 0 || id >= states.Length)
				return;

			stateCanceled = false;

			AgentState state = states[id];
			for (int i = 0; i < state.timeline.Length; i++) {
				// An action that completes a cancel leaves stateCanceled true with
				// currentlyCancelingState false, which ends this loop.
				if (stateCanceled && !currentlyCancelingState)
					break;

				state.timeline[i].action.Happen(agent);
			}
		}

		public void NotStateCanceled() {
			stateCanceled = false;
		}

		/// <summary>
		/// Hard cancel: fires the cancel hooks, drops all per-state work, then enters the new state
		/// and runs its immediate actions. It is ignored while lockCancel is set.
		/// </summary>
		public void CancelToState(int id) {
			if (lockCancel)
				return;

			if (id < 0 || id >= states.Length) {
				//cancel to nothing, stateCanceled is false
				return;
			}

			// Marks the switch as in progress until the new state's immediate actions have run.
			currentlyCancelingState = true;

			//fire onCancelActions before losing this state
			if (onCancelActions.Count > 0) {
				// While the hooks fire they cannot start another cancel; the list is cleared so
				// each hook fires only once.
				lockCancel = true;
				for (int i = 0; i < onCancelActions.Count; i++)
					FireRegisteredStateAction(onCancelActions[i].index);
				onCancelActions.Clear();
				lockCancel = false;
			}

			//lose current state
			currentState = -1;
			lockActiveActions = false;
			lockActionTimers = false;
			// Clears the old state's actions, timers, hooks and event interest before the new
			// state's immediate actions, which may register fresh ones.
			ResetThings();
			agent.StateMachineReset();

			//lose current buffered inputs and get them to the top of the heiarchy as well
			context.stage.UnHogMe(agent.addedToContextOrder);

			//enter new state
			previousStateId = currentStateId;
			currentStateId = id;
			currentState = id;

			AgentState state = states[id];
			// The target state restarts from its beginning, even when it is the same as the
			// current state.
			state.Reset();

			state.ImmediateActionsExecute(agent);

			currentlyCancelingState = false;
			// Tells the rest of this tick's update loops to stop.
			stateCanceled = true;
		}

		/// <summary>
		/// Soft cancel: like CancelToState, but it keeps the active actions, timers, movement hooks
		/// and event interest, and it skips the agent reset and the stage call.
		/// </summary>
		public void CancelToStateSoft(int id) {
			if (lockCancel)
				return;

			if (id < 0 || id >= states.Length) {
				//cancel to nothing, stateCanceled is false
				return;
			}

			currentlyCancelingState = true;

			//fire onCancelActions before losing this state
			if (onCancelActions.Count > 0) {
				lockCancel = true;
				for (int i = 0; i < onCancelActions.Count; i++)
					FireRegisteredStateAction(onCancelActions[i].index);
				onCancelActions.Clear();
				lockCancel = false;
			}

			//"enter" new state, does not lose the rest of this state
			currentState = -1;
			lockActiveActions = false;
			lockActionTimers = false;

			previousStateId = currentStateId;
			currentStateId = id;
			currentState = id;

			AgentState state = states[id];
			state.Reset();

			state.ImmediateActionsExecute(agent);

			currentlyCancelingState = false;
			stateCanceled = true;
		}

		/// <summary>
		/// Returns the new action's index, which equals its list position as long as list and count
		/// are cleared together.
		/// </summary>
		public int RegisterStateAction(StateAction sa) {
			registeredStateActions.Add(sa);
			return registeredStateActionsCount++;
		}

		/// <summary>
		/// Indices outside the registry, including the -1 of unset hooks, are ignored.
		/// </summary>
		public void FireRegisteredStateAction(int reg) {
			if (reg < 0 || reg >= registeredStateActionsCount)
				return;
			registeredStateActions[reg].Happen(agent);
		}

		/// <summary>
		/// Fires its registered action on each update of its phase until framesLeft runs out.
		/// Frames of 0 or less make it infinite. The id groups actions for DeactivateActiveAction.
		/// </summary>
		public struct ActiveAction {
			public Phase phase;
			public string id;
			public bool infinite;
			public float framesLeft;
			int reg_action;

			public ActiveAction(float frames, int reg_act, Phase ph = Phase.PreStateUpd, string deleteid = "") {
				id = deleteid;
				framesLeft = frames;
				infinite = frames <= 0.0f;
				reg_action = reg_act;
				phase = ph;
			}

			public void Fire(GameAgent ga) {
				ga.FireRegisteredStateAction(reg_action);
			}
		}

		public enum Phase {
			PreInputTrigger,
			PreStateUpd,
			PostStateUpd,
			PostAnimUpd
		}

		/// <summary>
		/// Fires its action once elapsed time reaches the interval, and again every interval if
		/// repeat is set.
		/// </summary>
		public struct ActionTimer {
			public float interval;
			public bool happened;
			public bool repeat;
			public float _time;
			int reg_action;

			public ActionTimer(float t, bool r, int reg_act) {
				happened = false;
				interval = t;
				repeat = r;
				reg_action = reg_act;
				_time = 0.0f;
			}

			public void Fire(GameAgent ga) {
				ga.FireRegisteredStateAction(reg_action);
			}

			//returns timer state after time has been updated; should happen
			public ActionTimer upd(float dt, out bool shouldFire) {
				shouldFire = false;

				if (!happened) {
					_time += dt;
					if (_time >= interval) {
						_time -= interval;
						happened = !repeat;
						shouldFire = true;
					}
				}

				return this;
			}
		}

		public struct OnCancelAction {
			public string id;
			public int index;

			public OnCancelAction(string oc_id, int oc_index) {
				id = oc_id;
				index = oc_index;
			}
		}

		/// <summary>
		/// Additions made during UpdateActiveActions are queued and appended after the loop.
		/// </summary>
		public void AddActiveAction(ActiveAction aa) {
			if (!lockActiveActions)
				activeActions.Add(aa);
			else
				queuedActions.Enqueue(aa);
		}

		void ActivateWaitingActions() {
			foreach (ActiveAction qa in queuedActions) {
				activeActions.Add(qa);
			}
			queuedActions.Clear();
		}

		/// <summary>
		/// index counts only the actions whose id matches deleteid: with ids [a, b, a], index 1 and
		/// id a picks the third entry. That entry is made finite and expired, so its next phase
		/// update removes it without firing.
		/// </summary>
		public void DeactivateActiveAction(int index, string deleteid = "") {
			if ((index > -1) && (activeActions.Count > index)) {
				int count = 0;
				for (int i = 0; i < activeActions.Count; i++) {
					ActiveAction a = activeActions[i];
					if (a.id == deleteid) {
						if (count == index) {
							a.infinite = false;
							a.framesLeft = -1.0f;
							activeActions[i] = a;
							return;
						} else
							count++;
					}
				}
			}
		}

		public void AddActionTimer(ActionTimer at) {
			if (!lockActionTimers)
				actionTimers.Add(at);
			else
				queuedTimers.Enqueue(at);
		}

		void ActivateWaitingActionTimers() {
			foreach (ActionTimer a in queuedTimers)
				actionTimers.Add(a);
			queuedTimers.Clear();
		}

		public void ClearActionTimers() {
			actionTimers.Clear();
			queuedTimers.Clear();
		}

		public void UpdAA_PreInput() {
			UpdateActiveActions(Phase.PreInputTrigger);
		}

		public void UpdAA_PreState() {
			UpdateActiveActions(Phase.PreStateUpd);
		}

		public void UpdAA_PostState() {
			UpdateActiveActions(Phase.PostStateUpd);
		}

		public void UpdAA_PostAnim() {
			UpdateActiveActions(Phase.PostAnimUpd);
		}

		/// <summary>
		/// Each pass subtracts state_dt from every action of this phase; expired ones are removed
		/// without firing, the rest are written back and fired. E.g. 3 frames at dt 1 fire twice
		/// and are removed on the third pass.
		/// </summary>
		void UpdateActiveActions(Phase p) {
			lockActiveActions = true;
			int i = 0;
			while (i < activeActions.Count) {
				if (stateCanceled)
					break;
				ActiveAction a = activeActions[i];
				if (a.phase != p) {
					i++;
					continue;
				}
				a.framesLeft -= agent.state_dt;
				if (!a.infinite && a.framesLeft <= 0.0f)
					activeActions.RemoveAt(i);
				else {
					activeActions[i] = a;
					a.Fire(agent);
					i++;
				}
			}

			lockActiveActions = false;
			ActivateWaitingActions();
		}

		/// <summary>
		/// The length snapshot keeps timers queued by fired actions out of this pass.
		/// </summary>
		public void UpdActionTimers() {
			lockActionTimers = true;
			int length = actionTimers.Count;
			int i = 0;
			while (i < length) {
				if (stateCanceled)
					break;
				bool should_fire;
				ActionTimer a = actionTimers[i].upd(agent.state_dt, out should_fire);
				if (should_fire) {
					// A one-shot timer is removed before firing, and after removal the index does
					// not advance, because the next timer has shifted into slot i.
					if (!a.repeat)
						actionTimers.RemoveAt(i);//remove if it won't be happening again
					a.Fire(agent);
					if (stateCanceled)
						break;//don't touch the list if there's someone else manipulating it
					if (!a.repeat) {
						length--;
						continue;
					}
				}
				// Stores the advanced copy back into the list.
				actionTimers[i] = a;
				i++;
			}

			lockActionTimers = false;
			ActivateWaitingActionTimers();
		}

		/// <summary>
		/// A cancel during OnTick skips the current state's Execute and OnPostTick for this tick.
		/// </summary>
		public void UpdateState() {
			if (stateCanceled)
				return;

			DoAllActionsInState(onTickAutoIndex);	//do ontick

			if (stateCanceled)
				return;

			if (currentState > -1) {
				AgentState state = states[currentState];
				state.Execute(agent.state_dt, agent);//execute the rest
			}

			DoAllActionsInState(onPostTickAutoIndex);	//do postTick
		}
		public void PreMovement() {
			DoAllActionsInState(onPreMovementAutoIndex);//do PreMovement
		}

		public GameStage.MovementEvent GetEventInterest() {
			return moveEventInterest;
		}

		/// <summary>
		/// For Landed, the OnLand hook state runs before the current state's own land action.
		/// </summary>
		public void MovementCallback(GameStage.MovementEvent mev) {
			switch (mev) {
				case GameStage.MovementEvent.Bounce:
					FireRegisteredStateAction(onBounceIndex);
					break;
				case GameStage.MovementEvent.Landed:
					DoAllActionsInState(onLandAutoIndex);//do Landed
					FireRegisteredStateAction(onLandIndex);
					break;
				case GameStage.MovementEvent.LeftEdge:
					FireRegisteredStateAction(onLeaveEdgeIndex);
					break;
				case GameStage.MovementEvent.StoppedAtEdge:
					FireRegisteredStateAction(onStoppedAtEdgeIndex);
					break;
			}
		}

		/// <summary>
		/// One state entry: a leading int (written 0, skipped on read), the id, the tag count and
		/// tags, then the state; reading and writing must keep this order.
		/// </summary>
		public class IdState {
			public string id;
			public List<string> tags = new List<string>();
			public AgentState state;

			public IdState() { }

			public IdState(Reader r) {
				r.GetNextInt();
				this.id = r.GetNextString();
				int i, c = r.GetNextInt();
				this.tags = new List<string>(c);
				for (i = 0; i < c; i++)
					this.tags.Add(r.GetNextString());
				this.state = AgentState.ReadSerial(r);
			}

			public void WriteSerial(Writer w) {
				w.AddInt(0);
				w.AddString(id);
				if (tags == null)
					tags = new List<string>();
				int i, l = tags.Count;
				w.AddInt(l);
				for (i = 0; i < l; i++)
					w.AddString(tags[i]);
				if (state == null)
					state = new AgentState();
				state.WriteSerial(w);
			}

			/// <summary>
			/// Reads the id under key "i"; a missing key gives an empty string and a non-string
			/// value gives null.
			/// </summary>
			public static string ReadId(Dictionary<string, object> dict) {
				object o;
				if (dict.TryGetValue("i", out o))
					return o as string;
				return string.Empty;
			}

			/// <summary>
			/// Appends the strings found under key "t", skipping non-strings and tags already
			/// present.
			/// </summary>
			public static void AddTags(Dictionary<string, object> dict, List<string> tags) {
				object o;
				if (dict.TryGetValue("t", out o)) {
					List<object> l = o as List<object>;

					if (l != null) {
						foreach (object oo in l) {
							string s = oo as string;
							if (s != null)
								if (!tags.Contains(s))
									tags.Add(s);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Copies local position, rotation and scale from the other object's transforms, paired by
	/// index; the other array must be at least as long as this one.
	/// </summary>
	public class GameAgentStateSyncMisc : MonoBehaviour {
		public Transform[] syncLocalTransform;

		public void CopyStateAssumeIdentical(GameAgentStateSyncMisc state) {
			for (int i = 0; i < syncLocalTransform.Length; i++) {
				Transform me = syncLocalTransform[i];
				Transform other = state.syncLocalTransform[i];

				me.localPosition = other.localPosition;
				me.localRotation = other.localRotation;
				me.localScale = other.localScale;
			}
		}
	}
}
