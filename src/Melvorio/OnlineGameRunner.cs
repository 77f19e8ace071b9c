/*
 * Runs an online match as two copies of the same game. The delay copy advances only on frames for
 * which every player's input has arrived, so its state is confirmed and it drives game end and
 * results. The rollback copy runs ahead on predicted remote input. RoughSyncImage snapshots of
 * both copies are compared frame by frame, and a mismatch reloads the delay copy's state into the
 * rollback copy and replays it forward. Local input is sent to peers and stored in the shared
 * OnlineInputBuffer, which feeds both copies. SetupOnline must run before StartRun, and
 * InternalUpdate then moves through the Loading, Prepare, PrepareWait, Running, Paused and Ended
 * states.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Melvorio
{
	public class OnlineGameRunner : GameRunner
	{
		/// <summary>
		/// Pool generator that lets rsi_pool create new empty sync images when it has none free to
		/// hand out.
		/// </summary>
		public class RSI_Gen : Pool.ObjectGenerator<RoughSyncImage>
		{
			public override RoughSyncImage MakeObject()
			{
				return new RoughSyncImage();
			}
		}
		/// <summary>
		/// Rough per-frame snapshot of up to 16 agents (state and position), used to compare the
		/// delay and rollback copies for the same frame.
		/// </summary>
		public class RoughSyncImage
		{
			/// <summary>
			/// Agents beyond the 16-slot array are silently dropped, so only the first 16 written
			/// take part in comparisons.
			/// </summary>
			public void WriteNextAgent(GameAgentSyncPrint p)
			{
				if (agentCount < 16)
				{
					ga_print[agentCount] = p;
					agentCount++;
				}
			}
			public void Reset()
			{
				agentCount = 0;
			}
			/// <summary>
			/// Two images match when they hold the same agent count and each slot has the same
			/// state and lies within the position tolerance; slots are compared by order of
			/// writing, not by agent identity.
			/// </summary>
			public bool Equal(RoughSyncImage other)
			{
				if (agentCount != other.agentCount)
				{
					return false;
				}
				for (int i = 0; i < agentCount; i++)
				{
					GameAgentSyncPrint a = ga_print[i];
					GameAgentSyncPrint b = other.ga_print[i];
					if (a.state != b.state)
					{
						return false;
					}
					// Squared distance over 0.5 fails, so positions may drift up to about 0.707
					// units apart before a desync is reported.
					if ((a.pos - b.pos).sqrMagnitude > 0.5f)
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Only the first agentCount entries are meaningful; older entries stay in the array
			/// after Reset but are ignored.
			/// </summary>
			public GameAgentSyncPrint[] ga_print = new GameAgentSyncPrint[16];
			public int agentCount;
		}

		/// <summary>
		/// Pairs the delay image and the rollback image recorded for one frame index; a frame can
		/// only be checked once both exist.
		/// </summary>
		public struct RSI_Frame
		{
			public bool CanCheck() {
				return rsi_delay != null && rsi_predict != null;
			}
			/// <summary>
			/// Must only be called after CanCheck returns true, since it dereferences rsi_delay
			/// without a null check.
			/// </summary>
			public bool Desync() {
				return !rsi_delay.Equal(rsi_predict);
			}
			/// <summary>
			/// Hands both images back to the pool; the struct's own fields are left as they are, so
			/// the caller must drop the frame entry afterwards.
			/// </summary>
			public void ReturnToPool(Pool.ObjectPool<OnlineGameRunner.RoughSyncImage> rsi_pool) {
				if (rsi_delay != null) {
					rsi_pool.PutObject(rsi_delay);
				}
				if (rsi_predict != null) {
					rsi_pool.PutObject(rsi_predict);
				}
			}

			public RoughSyncImage rsi_delay;
			public RoughSyncImage rsi_predict;
		}

		/// <summary>
		/// Recycles sync images so none are allocated each simulated frame.
		/// </summary>
		private Pool.ObjectPool<RoughSyncImage> rsi_pool = new Pool.ObjectPool<RoughSyncImage>(new RSI_Gen(), 16);
		/// <summary>
		/// Sync images keyed by frame index. Because RSI_Frame is a struct, any change must be
		/// written back into the list to take effect.
		/// </summary>
		private SortedList<int, RSI_Frame> rsi_frames = new SortedList<int, RSI_Frame>();

		public struct GameAgentSyncPrint
		{
			public int state;
			public Vector2 pos;
		}

		public override bool IsOnline {
			get { return true; }
		}

		private bool _isquickmatch;
		private bool _iscompetetivematch;
		private int _localplayermask;
		private long[] _competetiverankings;

		public override bool IsOnlineQuickMatch {
			get { return _isquickmatch; }
			set { _isquickmatch = value; }
		}
		public override bool IsOnlineCompetetiveMatch {
			get { return _iscompetetivematch; }
			set { _iscompetetivematch = value; }
		}
		public override int OnlineLocalPlayerMask {
			get { return _localplayermask; }
			set { _localplayermask = value; }
		}
		public override long[] OnlineCompetetiveRankings {
			get { return _competetiverankings; }
			set { _competetiverankings = value; }
		}

		/// <summary>
		/// Results are taken from the delay copy, whose state is built only from confirmed input.
		/// </summary>
		public override GameInstance ResultsCalcGame ()
		{
			return delaySpawnedGame;
		}

		/// <summary>
		/// When false, only the delay copy is shown and simulated, and the rollback branch of
		/// OnlineGameFrame is skipped.
		/// </summary>
		public bool enableRollbacks;
		/// <summary>
		/// Number of frames either copy may simulate in one update, shared between catch-up and
		/// replay.
		/// </summary>
		public int delayBaseFrames;
		public int rollbackMaxFrames;

		[System.NonSerialized]
		public int artificialdelay;
		/// <summary>
		/// Delay in frames computed in the latest OnlineGameFrame; GetOnlineBufferStatus passes it
		/// to the buffer.
		/// </summary>
		[System.NonSerialized]
		public int lastBuffer;

		/// <summary>
		/// Counts updates so bigPing decays once every three calls.
		/// </summary>
		private int reduceBigPingInterval = 0;
		/// <summary>
		/// Smoothed peak ping in milliseconds: it jumps up to any higher reading at once but falls
		/// back slowly.
		/// </summary>
		private int bigPing = 0;
		/// <summary>
		/// Set when a rollback should be forced on the next update, after a desync is found or too
		/// many frames pass without one.
		/// </summary>
		private bool wantRollback = false;
		private int framesWithoutRollback = 0;
		/// <summary>
		/// Counts every OnlineGameFrame call; peer errors are checked when this is a multiple of
		/// 16.
		/// </summary>
		private uint internal_frames = 0;

		/// <summary>
		/// Indexed by slot, with null for remote players, so a null entry marks whose input has to
		/// be predicted.
		/// </summary>
		private List<GameController> localctrls = new List<GameController>();
		private List<GameInputState> localInputState = new List<GameInputState>();
		/// <summary>
		/// ctrls drive the rollback copy and delayctrls the delay copy; both are fed from the
		/// buffer, not from hardware.
		/// </summary>
		private List<OnlineController> ctrls = new List<OnlineController>();
		private List<OnlineController> delayctrls = new List<OnlineController>();

		private GameInstance delaySpawnedGame;
		private GameMode delaySpawnedMode;

		public GameInstance DelaySpawnedGame { get { return delaySpawnedGame; } }
		public override GameMode SpawnedMode { get { return delaySpawnedMode; } }

		public override GameModeSetup.Mode SpawnedModeType { 
			get { 
				if (delaySpawnedMode == null) {
					return GameModeSetup.Mode.Endless;
				} else {
					return delaySpawnedMode.ModeType;
				} 
			} 
		}

		/// <summary>
		/// Next frame index for which local input will be sent, which is how far ahead local input
		/// runs.
		/// </summary>
		private int polledNextFrame = 0;
		private OnlineRemoteInput remote;

		/// <summary>
		/// Per-player flag, up to four players, telling the buffer to treat that player's missing
		/// input as valid empty input.
		/// </summary>
		private bool[] fillWithEmptyInput = new bool[4];

		private OnlineInputBuffer bfr;

		private bool prepared;

		public override void GetRidOfStageForResults ()
		{
			if (delaySpawnedGame != null) {
				delaySpawnedGame.ClearOutNonPlayersForResultsView ();
				delaySpawnedGame.agentrecycling.DestroyCleanup ();
			}
			if (spawnedGame != null) {
				spawnedGame.ClearOutNonPlayersForResultsView ();
				spawnedGame.agentrecycling.DestroyCleanup ();
			}
			setup.SetStageLoadRequests (false);
		}

		/// <summary>
		/// Pooled images may hold an earlier frame's data, so Reset must run before the game writes
		/// its agents.
		/// </summary>
		private RoughSyncImage GetSync (GameInstance g)
		{
			RoughSyncImage ret = rsi_pool.GetObject ();
			ret.Reset ();
			g.WriteSyncImage (ret);
			return ret;
		}

		/// <summary>
		/// Creates the frame entry when absent and returns any image it replaces to the pool, then
		/// stores the struct back.
		/// </summary>
		private void SetSyncImage (int frame, RoughSyncImage rsi, bool delay)
		{
			RSI_Frame cont;
			if (!rsi_frames.TryGetValue (frame, out cont)) {
				cont = new RSI_Frame ();
				cont.rsi_delay = null;
				cont.rsi_predict = null;
			}
			if (delay) {
				if (cont.rsi_delay != null) {
					rsi_pool.PutObject (cont.rsi_delay);
				}
				cont.rsi_delay = rsi;
			} else {
				if (cont.rsi_predict != null) {
					rsi_pool.PutObject (cont.rsi_predict);
				}
				cont.rsi_predict = rsi;
			}
			rsi_frames [frame] = cont;
		}

		private void ClearRSI ()
		{
			foreach (RSI_Frame ext in rsi_frames.Values) {
				ext.ReturnToPool (rsi_pool);
			}
			rsi_frames.Clear ();
		}

		/// <summary>
		/// Keys are gathered first because removing from a SortedList while iterating it throws.
		/// </summary>
		private void RemoveFullRSI ()
		{
			List<int> rem = new List<int>();
			foreach (KeyValuePair<int, RSI_Frame> valp in rsi_frames)
			{
				RSI_Frame val = valp.Value;
				if (val.CanCheck()) {
					rem.Add (valp.Key);
				}
			}
			// Only frames whose two images were both recorded are dropped; half-filled frames stay
			// to be compared later.
			for (int i = rem.Count-1; i >= 0; --i) {
				RSI_Frame rfm = rsi_frames [rem [i]];
				rfm.ReturnToPool (rsi_pool);
				rsi_frames.Remove (rem [i]);
			}
		}

		/// <summary>
		/// True if any fully recorded frame has mismatching images.
		/// </summary>
		private bool NeedsResync ()
		{
			foreach (RSI_Frame rsi in rsi_frames.Values) {
				if (rsi.CanCheck() && rsi.Desync()) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Only a frame holding both images can report a desync; a missing or half-filled frame
		/// counts as in sync.
		/// </summary>
		private bool DesyncOnFrame (int frame)
		{
			RSI_Frame rsi;
			if (rsi_frames.TryGetValue (frame, out rsi)) {
				return rsi.CanCheck () && rsi.Desync ();
			}
			return false;
		}

		/// <summary>
		/// With rollbacks on, UI flagged to always get the presented game binds to the rollback
		/// copy; everything else reads the delay copy.
		/// </summary>
		public override GameUIObject AddUI(GameUIObject spawn)
		{
			var objects = GameObject.Instantiate(spawn);
			ui.AddUIObject(objects);
			if (objects.alwaysGetPresentedGameInstanceOnline && enableRollbacks) {
				objects.Prepare(this, spawnedGame);
			} else {
				objects.Prepare(this, delaySpawnedGame);
			}
			return objects;
		}

		/// <summary>
		/// Resets all rollback state and sizes both controller lists to the player count, reusing
		/// existing controllers. Prepare indexes ctrls and delayctrls by player slot, so players
		/// must cover every active slot.
		/// </summary>
		public void SetupOnline(OnlineRemoteInput remoteInput, int players)
		{
			reduceBigPingInterval = 0;
			bigPing = 0;
			wantRollback = false;
			framesWithoutRollback = 0;
			ClearRSI ();
			internal_frames = 0;
			polledNextFrame = 0;
			remote = remoteInput;
			bfr = new OnlineInputBuffer (players);
			localctrls.Clear();
			localInputState.Clear ();

			for (int i = 0; i < 4; ++i) {
				fillWithEmptyInput [i] = false;
			}

			// Example: two existing controllers and four players adds two; six existing trims the
			// last two.
			int numberOfOnlineControllersCreated = ctrls.Count;
			if (numberOfOnlineControllersCreated != players) {
				if (numberOfOnlineControllersCreated > players) {
					while (numberOfOnlineControllersCreated > players) {
						ctrls.RemoveAt (--numberOfOnlineControllersCreated);
					}
				} else {
					while (numberOfOnlineControllersCreated < players) {
						++numberOfOnlineControllersCreated;
						ctrls.Add (new OnlineController ());
					}
				}
			}
			numberOfOnlineControllersCreated = delayctrls.Count;
			if (numberOfOnlineControllersCreated != players) {
				if (numberOfOnlineControllersCreated > players) {
					while (numberOfOnlineControllersCreated > players) {
						delayctrls.RemoveAt (--numberOfOnlineControllersCreated);
					}
				} else {
					while (numberOfOnlineControllersCreated < players) {
						++numberOfOnlineControllersCreated;
						delayctrls.Add (new OnlineController ());
					}
				}
			}			
		}

		/// <summary>
		/// Builds both game copies from the same prefab and seed so they start identical, then
		/// configures which one is seen and heard.
		/// </summary>
		public override void StartRun (System.Action onGameStart, System.Action<GameRunner.EndMode> onGameEnd, bool recordReplay)
		{
			SetupInvites ();
			prepared = false;
			gameStart = onGameStart;
			gameEnd = onGameEnd;
			ui.ClearUI ();
			ui.gameObject.SetActive (false);
			pauseInput.ClearFrames ();
			state = State.Loading;
			setup.SetPlayerLoadRequests (true);
			setup.SetStageLoadRequests (true);
			if (spawnedGame != null) {
				spawnedGame.DestroyCleanUp();
				Destroy(spawnedGame.gameObject);
			}
			if (delaySpawnedGame != null) {
				delaySpawnedGame.DestroyCleanUp();
				Destroy(delaySpawnedGame.gameObject);
			}
			GameObject spawn = GameObject.Instantiate(spawnGame.gameObject);
			spawn.name = "rollback game instance";
			spawnedGame = spawn.GetComponent<GameInstance>();
			spawn = GameObject.Instantiate(spawnGame.gameObject);
			spawn.name = "delay game instance";
			delaySpawnedGame = spawn.GetComponent<GameInstance>();
			if (spawnedGame == null) {
				Destroy(spawn);
				UnityEngine.Debug.LogError("No GameInstance!");
				return;
			}
			// Only the delay copy records replays, since the rollback copy replays frames and
			// would record them twice.
			spawnedGame.replay.recordInput = false;
			delaySpawnedGame.replay.recordInput = recordReplay;
			// With rollbacks on, the visible rollback copy spawns all effects and sound while the
			// hidden delay copy keeps only important effects and stays muted; without rollbacks
			// the rollback copy is muted.
			spawnedGame.fxspawn = enableRollbacks ? FXHandler.SpawnType.SpawnEverything : FXHandler.SpawnType.SpawnUnimportant;
			spawnedGame.fx.spawn = spawnedGame.fxspawn;
			spawnedGame.sfxhandler.mute = !enableRollbacks;
			spawnedGame.stats.SuppressImpacts();
			spawnedGame.envfx.preventEffects = true;
			delaySpawnedGame.fxspawn = enableRollbacks ? FXHandler.SpawnType.SpawnImportant : FXHandler.SpawnType.SpawnUnimportant;
			delaySpawnedGame.fx.spawn = delaySpawnedGame.fxspawn;
			delaySpawnedGame.sfxhandler.mute = enableRollbacks;
			// The delay copy shares the rollback copy's camera so both render through one view.
			if (enableRollbacks) {
				delaySpawnedGame.camerasystem.SetCameraForOnline (spawnedGame.camerasystem.GetCamera());
			}
			spawnedGame.criticalKOs = criticalKOs;
			spawnedGame.mode = this.spawnMode.ModeType;
			spawnedGame.gpSettings.Copy (gameSettings.settings);
			spawnedGame.items.itemcfg = itemSettings;
			spawnedGame.PrepareInstance (randomseed);
			spawnedGame.items.PreventItemSpawnsForOnline();
			if (mode != null) {
				mode.DestroyCleanUp ();
				Destroy (mode.gameObject);
				mode = null;
			}
			mode = GameObject.Instantiate (spawnMode.gameObject, spawnedGame.transform).GetComponent<GameMode> ();
			delaySpawnedGame.criticalKOs = criticalKOs;
			delaySpawnedGame.mode = this.spawnMode.ModeType;
			delaySpawnedGame.gpSettings.Copy (gameSettings.settings);
			delaySpawnedGame.items.itemcfg = itemSettings;
			delaySpawnedGame.PrepareInstance (randomseed);
			if (delaySpawnedMode != null) {
				delaySpawnedMode.DestroyCleanUp ();
				Destroy (delaySpawnedMode.gameObject);
				delaySpawnedMode = null;
			}
			delaySpawnedMode = GameObject.Instantiate (spawnMode.gameObject, delaySpawnedGame.transform).GetComponent<GameMode> ();
			if (spawnedPause != null) {
				spawnedPause.DestroyCleanUp ();
				Destroy (spawnedPause);
			}
			if (pausePrefab != null) {
				// The pause menu is parented to whichever copy is active and shown.
				GameObject pause = GameObject.Instantiate (
					                   pausePrefab.gameObject,
					       enableRollbacks ? spawnedGame.transform : delaySpawnedGame.transform);
				spawnedPause = pause.GetComponent<GamePause> ();
				if (spawnedPause != null) {
					spawnedPause.Prepare (this);
				}
			}
			spawnedGame.sports.sportsMode = (mode.ModeType == GameModeSetup.Mode.Sports);
			delaySpawnedGame.sports.sportsMode = spawnedGame.sports.sportsMode;
			// Only one copy is active: the rollback copy with rollbacks enabled, otherwise the
			// delay copy.
			spawnedGame.gameObject.SetActive (enableRollbacks);
			delaySpawnedGame.gameObject.SetActive (!enableRollbacks);
		}

		public override void CloseRun ()
		{
			if (mode != null) {
				mode.DestroyCleanUp ();
				Destroy (mode.gameObject);
				mode = null;
			}
			if (delaySpawnedMode != null) {
				delaySpawnedMode.DestroyCleanUp ();
				Destroy (delaySpawnedMode.gameObject);
				delaySpawnedMode = null;
			}
			if (spawnedPause != null) {
				spawnedPause.ClosePause (this);
				spawnedPause.DestroyCleanUp ();
				Destroy (spawnedPause.gameObject);
			}
			if (spawnedGame != null) {
				spawnedGame.DestroyCleanUp();
				Destroy(spawnedGame.gameObject);
			}
			if (delaySpawnedGame != null) {
				delaySpawnedGame.DestroyCleanUp();
				Destroy(delaySpawnedGame.gameObject);
			}
			ui.ClearUI ();
			ui.gameObject.SetActive (false);
			state = State.Inactive;
			gameStart = null;
			gameEnd = null;
		}

		public override void RunGameFrame () { }

		/// <summary>
		/// Per-update state machine: wait for loading, start both modes, wait until every peer is
		/// ready, then run or pause; online play keeps simulating while paused.
		/// </summary>
		protected override void InternalUpdate ()
		{
			switch (state) {
			case State.Loading:
				if (setup.PlayersLoaded && setup.StagesLoaded && setup.SkinsLoaded) {
					if (mode != null) {
						state = State.Prepare;
					} else {
						UnityEngine.Debug.LogError ("No mode attached to GameRunner!");
						state = State.Paused;
					}
				}
				break;
			case State.Prepare:
				// Remote or missing controllers get null entries so their input is taken from the
				// buffer and predicted.
				PrepareAgentRecycling (spawnedGame.agentrecycling, delaySpawnedGame.agentrecycling);
				int localplaycount = 0;
				for (int i = 0; i < setup.PlayerCount; i++) {
					GameSetup.PlayerSetting setting;
					if (setup.TryGetPlayer (i, out setting)) {
						if (setting.active) {
							if (setting.controller != null) {
								if (setting.controller.type == GameController.ctrlType.Online) {
									localctrls.Add (null);
									localInputState.Add (null);
								} else {
									localctrls.Add (setting.controller);
									localInputState.Add (new GameInputState ());
								}
							} else {
								localctrls.Add (null);
								localInputState.Add(null);
							}
							// Active players are switched to the online controllers before the
							// rollback mode starts, then to delayctrls before the delay mode
							// starts, so each copy's agents read their own controller set.
							setting.controller = ctrls [i];
							++localplaycount;
						}
					}
				}
				// Both modes get the same start timer so their countdowns stay frame-aligned.
				mode.startTimer = 290;
				mode.StartMode (this, spawnedGame);
				spawnedGame.DoCopyAgents ();
				// Agents steered by a local controller have rollback smoothing turned off.
				for (int i = 0; i < mode.PlayerAgents && i < localctrls.Count; i++) {
					if (localctrls [i] != null) {
						GameAgentBones bones;
						if (mode.GetPlayerAgent (i).TryGetBones (out bones)) {
							bones.DeactivateRollbackLerp ();
						}
					}
				}
				for (int i = 0; i < setup.PlayerCount; i++) {
					GameSetup.PlayerSetting setting;
					if (setup.TryGetPlayer (i, out setting)) {
						if (setting.active) {
							setting.controller = delayctrls [i];
						}
					}
				}
				delaySpawnedMode.startTimer = 290;
				delaySpawnedMode.StartMode (this, delaySpawnedGame);
				delaySpawnedGame.DoCopyAgents ();
				spawnedGame.SnapCamera ();
				delaySpawnedGame.SnapCamera ();

				ui.gameObject.SetActive (true);
				ui.UpdateUI ();

				state = State.PrepareWait;
				break; 
			// Readiness is reported once the shown copy's agents load; the game starts only when
			// all peers have reported and none has an error.
			case State.PrepareWait:
				if (!prepared) {
					if (enableRollbacks) {
						if (spawnedGame.AgentsLoadedReady()) {
							remote.ReportLoadedReady ();
							prepared = true;
						}
					}else{
						if (delaySpawnedGame.AgentsLoadedReady()) {
							remote.ReportLoadedReady ();
							prepared = true;
						}
					}
				} else {
					bool brk = false;
					foreach (OnlineRemoteInput.PlayerError err in remote.GetErrors()) {
						if (err.err != OnlineRemoteInput.Error.None) {
							EndGame (EndMode.Error, InterpretOnlineError (err.err));
							brk = true;
							break;
						}
					}
					if (!brk && remote.AllPlayersLoadedReady ()) {
						if (gameStart != null) {
							gameStart.Invoke ();
						}
						state = State.Running;
					}
				}
				break;
			case State.Running:
				Controllers.PollMenuWithEverything (ref pauseInput);
				if (mode.AllowPause && Controllers.MenuStart (pauseInput.GetBuffer ())) {
					if (spawnedPause != null) {
						spawnedPause.OpenPause (this);
					}
					state = State.Paused;
				}
				OnlineGameFrame (false);
				break;
			case State.Paused:
				Controllers.PollMenuWithEverything (ref pauseInput);
				if (spawnedPause != null) {
					if (!spawnedPause.BlockPauseButton () && Controllers.MenuStart (pauseInput.GetBuffer ())) {
						spawnedPause.ClosePause(this);
						state = State.Running;
					} else {
						spawnedPause.UpdatePause (this);
						if (state != State.Paused) {
							break;
						}
						if (spawnedPause.Closed()) {
							state = State.Running;
						}
					}
				} else {
					if (Controllers.MenuStart (pauseInput.GetBuffer ())) {
						if (spawnedPause != null) {
							spawnedPause.ClosePause (this);
						}
						state = State.Running;
					}
				}
				// Frames keep advancing while paused, with local input reset to neutral, because
				// the remote peers keep playing.
				OnlineGameFrame (true);
				break;
			case State.Ended:
				spawnedGame.allowControl = false;
				delaySpawnedGame.allowControl = false;
				spawnedGame.DoFrame (gameEndDT);
				delaySpawnedGame.DoFrame (gameEndDT);
				// Time scale shrinks each update for a slow-down finish, for example 1, 0.95,
				// 0.9025.
				gameEndDT *= 0.95f;
				ui.UpdateUI ();
				break;
			}
		}

		private static ErrorMode InterpretOnlineError (OnlineRemoteInput.Error error)
		{
			switch (error) {
			case OnlineRemoteInput.Error.None:
				return ErrorMode.None;
			case OnlineRemoteInput.Error.Disconnect:
				return ErrorMode.Disconnect;
			case OnlineRemoteInput.Error.Timeout:
				return ErrorMode.Timeout;
			default:
				return ErrorMode.Other;
			}
		}

		/// <summary>
		/// Returns a default status until SetupOnline and StartRun have created the buffer and
		/// delay copy.
		/// </summary>
		public override OnlineInputBuffer.BufferStatus GetOnlineBufferStatus ()
		{
			if (delaySpawnedGame != null && bfr != null) {
				return bfr.GetBufferStatus (delaySpawnedGame.NextFrameIndex, lastBuffer);
			}
			return new OnlineInputBuffer.BufferStatus();
		}

		/// <summary>
		/// One network tick: poll local input, send it ahead by the computed delay, advance the
		/// delay copy on confirmed input, then replay or predict the rollback copy and check for
		/// desyncs and peer errors.
		/// </summary>
		private void OnlineGameFrame(bool paused)
		{
			//take local input
			for (int i = localctrls.Count-1; i >= 0; --i) {
				GameController poll = localctrls [i];
				if (poll != null) {
					if (poll.PluggedIn) {
						switch (poll.type) {
						case GameController.ctrlType.XInput:
						case GameController.ctrlType.GameCube:
						case GameController.ctrlType.Disconnected:
							// A plugged-in pad that is no longer registered is swapped for its
							// reassigned controller.
							if (!Controllers.ControllerRegistered (poll)) {
								poll = Controllers.ReassignController (poll);
								localctrls [i] = poll;
							}
							break;
						}
					}
					GameInputState inp = localInputState [i];
					if (paused) {
						inp.reset();
					} else {
						poll.PollIntoState (ref inp);
					}
					localInputState [i] = inp;
				}
			}

			// Example of decay: bigPing 420 becomes 405 after one three-update step (415, 411,
			// 408, 406, then 405); 150 becomes 147. Any higher current ping replaces it at once.
			int maxping = remote.GetHighestPingMS ();
			++reduceBigPingInterval;
			if (reduceBigPingInterval >= 3) {
				if (bigPing > 450) { bigPing = 450; }
				if (bigPing > 400) { bigPing -= 5; }
				if (bigPing > 300) { bigPing -= 4; }
				if (bigPing > 200) { bigPing -= 3; }
				if (bigPing > 100) { bigPing -= 2; }
				--bigPing;
				reduceBigPingInterval = 0;
			}
			if (maxping > bigPing) {
				bigPing = maxping;
			}
			// 1000/60 is integer 16 ms per frame. Example: bigPing 100 gives 100/16 = 6, plus 1
			// plus 2, so 9 frames; a ping of 0 still gives 3.
			int delayFrames = ((bigPing) / (1000 / 60)) + 1;
			delayFrames += 2;
			lastBuffer = delayFrames;
			if (enableRollbacks) {
				int rollBackLimit = rollbackMaxFrames;
				int nextFrame = delaySpawnedGame.NextFrameIndex;
				int nextRollbackFrame = spawnedGame.NextFrameIndex;
				// At most one local frame is sent per update, and only while local input stays
				// less than delayFrames ahead of the delay copy.
				if (polledNextFrame < nextFrame + delayFrames) {
					for (int i = localctrls.Count-1; i >= 0; --i) {
						if (localctrls [i] != null) {
							GameInputState liv = localInputState [i];
							GameInputState.StateP2P p2 = liv.GetP2P ();
							remote.SendInputToAllPlayers (i, polledNextFrame, p2);
							bfr.ValidInputFrame (i, polledNextFrame, p2);
							// Input held since the last send is cleared once it has gone out for
							// this frame.
							liv.reset();
							localInputState [i] = liv;
						}
					}
					++polledNextFrame;
				}
				remote.PumpInput (bfr);
				int bfrHigh = bfr.HighestFrame ();
				bool rollbackRequired = false;
				// Disconnected players marked in fillWithEmptyInput get empty input so the delay
				// copy is not stalled waiting for them.
				bfr.PretendValidEmptyFramesOnPredictedOrMissing (fillWithEmptyInput, bfrHigh);
				int firstdesyncframe = -1;
				// The delay copy catches up only on frames at least delayFrames behind the local
				// send point and fully confirmed; keeping the limit above 1 leaves budget for the
				// rollback copy.
				while (nextFrame <= polledNextFrame - delayFrames && rollBackLimit > 1 && bfr.AllValid (nextFrame)) {
					// Compares both images of the frame the delay copy last finished; on the first
					// mismatch, sounds already played by the rollback copy move to the delay copy
					// and duplicate sources are blocked.
					if (DesyncOnFrame (nextFrame-1)) {
						if (!rollbackRequired) {
							spawnedGame.sfxhandler.MovePlayedSounds (delaySpawnedGame.sfxhandler);
							delaySpawnedGame.sfxhandler.RemovePlayedSoundsBeforeFrame (nextFrame);
							delaySpawnedGame.sfxhandler.blockDuplicateSource = true;
						}
						rollbackRequired = true;
						delaySpawnedGame.sfxhandler.mute = false;
						if (firstdesyncframe == -1) {
							firstdesyncframe = nextFrame;
						}
						GameSFX.ClearPlaybackBlocking ();
					}
					//update inputs
					for (int i = delayctrls.Count-1; i >= 0; --i) {
						GameInputState.StateP2P read = bfr.GetInputState (i, nextFrame);
						delayctrls [i].pollsis.FromP2P (read);
					}
					delaySpawnedGame.allowControl = delaySpawnedMode.AllowControl;
					delaySpawnedGame.OnlineDoFrameStoreFXDT (1f);
					--rollBackLimit;
					delaySpawnedMode.UpdateMode (this, delaySpawnedGame);
					// When the confirmed game ends, effects are handed to the visible copy before
					// ending, and the loop stops.
					if (delaySpawnedMode.Done (this, delaySpawnedGame)) {
						//End the game
						spawnedGame.TakeSpawnedFXSafelyFrom (delaySpawnedGame);
						CallGameEndOnce (GameRunner.EndMode.Normal, GameRunner.ErrorMode.None);
						delaySpawnedGame.gameEnded = true;
						ui.UpdateUI ();
						break;
					}
					ui.UpdateUI ();
					// Confirmed image for the frame just simulated, later compared with the
					// rollback copy's image for the same index.
					SetSyncImage (nextFrame, GetSync (delaySpawnedGame), true);
					++nextFrame;
				}
				// Applies a rollback requested on an earlier update.
				if (wantRollback) {
					rollbackRequired = true;
					wantRollback = false;
				}
				// Old images are discarded because every predicted frame is about to be replayed.
				if (rollbackRequired) {
					ClearRSI ();
					framesWithoutRollback = 0;
					delaySpawnedGame.sfxhandler.mute = true;
					delaySpawnedGame.sfxhandler.blockDuplicateSource = false;
					// How many frames the rollback copy was ahead of the delay copy, never
					// negative.
					int rollBackFrames = nextRollbackFrame - nextFrame;
					if (rollBackFrames < 0) {
						rollBackFrames = 0;
					}
					spawnedGame.boneLerpRollback = 0;
					// Reloads confirmed state into the rollback copy and rewinds its input buffers
					// by the same frame count so they line up with nextFrame.
					spawnedGame.CopyState (delaySpawnedGame);
					int frameStartedAt = nextRollbackFrame;
					nextRollbackFrame = nextFrame;
					spawnedGame.RewindInputBuffers (rollBackFrames);
					spawnedGame.CopyInputBuffers (delaySpawnedGame);
					spawnedGame.TakeSpawnedFXFrom (delaySpawnedGame);
					delaySpawnedGame.sfxhandler.MovePlayedSounds (spawnedGame.sfxhandler);

					spawnedGame.sfxhandler.blockDuplicateSource = true;

					//predict input for remote players (rollback prediction assumes last input is maintained)
					for (int i = 0, j = localctrls.Count; i < j; ++i) {
						// Remote players' input from nextFrame up to the last sent frame is
						// predicted by repeating their last confirmed input.
						if (localctrls [i] == null) {
							int last = bfr.LastValidFrame (i);
							GameInputState.StateP2P p2 = bfr.GetInputState (i, last);
							for (int k = nextFrame; k < polledNextFrame; ++k) {
								bfr.PredictInputFrame (i, k, p2);
							}
						}
					}

					// Replays from the confirmed frame to one frame past where the rollback copy
					// had been, limited by sent input, the budget and rollbackMaxFrames. Example:
					// delay at 100, rollback at 105, sent to 108 replays 100 to 105 and ends at
					// 106.
					while (rollBackLimit > 0 && nextRollbackFrame < frameStartedAt + 1 && nextRollbackFrame < polledNextFrame && nextRollbackFrame < nextFrame + rollbackMaxFrames) {
						for (int i = ctrls.Count - 1; i >= 0; --i) {
							GameInputState.StateP2P read = bfr.GetInputState (i, nextRollbackFrame);
							ctrls [i].pollsis.FromP2P (read);
						}
						spawnedGame.allowControl = delaySpawnedGame.allowControl;
						spawnedGame.OnlineDoFrameStoreFXDT (1f);
						mode.UpdateMode (this, spawnedGame);
						--rollBackLimit;
						SetSyncImage (nextRollbackFrame, GetSync (spawnedGame), false);
						++nextRollbackFrame;
						// Counts replayed frames for the position smoothing that follows.
						++spawnedGame.boneLerpRollback;
					}
					spawnedGame.sfxhandler.blockDuplicateSource = false;
					spawnedGame.OnlineUpdateStoredDT ();
					spawnedGame.RollbackLerpPositions ();
					spawnedGame.OnlineUpdateCamera ();
				} else {
					// No desync: keep predicting forward from where the rollback copy stopped, one
					// frame at a time within the same limits.
					spawnedGame.TakeSpawnedFXSafelyFrom (delaySpawnedGame);
					spawnedGame.RollbackRestorePositions ();
					while (rollBackLimit > 0 && nextRollbackFrame < polledNextFrame && nextRollbackFrame < nextFrame + rollbackMaxFrames) {
						for (int i = 0, j = localctrls.Count; i < j; ++i) {
							if (localctrls [i] == null) {
								bfr.PredictInputFrame (i, nextRollbackFrame, bfr.GetInputState (i, bfr.LastValidFrame (i)));
							}
						}
						for (int i = ctrls.Count-1; i >= 0; --i) {
							GameInputState.StateP2P read = bfr.GetInputState (i, nextRollbackFrame);
							ctrls[i].pollsis.FromP2P (read);
						}
						spawnedGame.allowControl = delaySpawnedGame.allowControl;
						spawnedGame.OnlineDoFrameStoreFXDT (1f);
						mode.UpdateMode (this, spawnedGame);
						--rollBackLimit;
						SetSyncImage (nextRollbackFrame, GetSync (spawnedGame), false);
						++nextRollbackFrame;
						++framesWithoutRollback;
					}
					spawnedGame.OnlineUpdateStoredDT ();
					spawnedGame.RollbackLerpPositions ();
					spawnedGame.OnlineUpdateCamera ();
					// After more than 60 predicted frames with no rollback, one is forced on the
					// next update to resync.
					if (framesWithoutRollback > 60) {
						wantRollback = true;
					}
				}
				// Mismatching images are kept and a rollback is queued; otherwise fully compared
				// frames are freed.
				if (NeedsResync ()) {
					wantRollback = true;
				} else {
					RemoveFullRSI ();
				}
				if ((internal_frames % 16) == 0) {
					foreach (OnlineRemoteInput.PlayerError err in remote.GetErrors()) {
						if (err.err != OnlineRemoteInput.Error.None) {
							// Any error ends the game, except a disconnect that
							// PlayerDisconnectIsAllowed accepts.
							if (err.err != OnlineRemoteInput.Error.Disconnect || !PlayerDisconnectIsAllowed(err.playerIndex)){
								CallGameEndOnce (EndMode.Error, InterpretOnlineError (err.err));
								break;
							}
						}
					}
				}
			} else {
				// Without rollbacks only the delay copy runs, and the budget caps how many
				// confirmed frames it catches up in one update.
				int rollBackLimit = rollbackMaxFrames;
				int nextFrame = delaySpawnedGame.NextFrameIndex;
				if (polledNextFrame < nextFrame + delayFrames) {
					for (int i = localctrls.Count-1; i >= 0; --i) {
						if (localctrls [i] != null) {
							GameInputState liv = localInputState [i];
							GameInputState.StateP2P p2 = liv.GetP2P ();
							remote.SendInputToAllPlayers (i, polledNextFrame, p2);
							bfr.ValidInputFrame (i, polledNextFrame, p2);
							liv.reset();
							localInputState [i] = liv;
						}
					}
					++polledNextFrame;
				}
				remote.PumpInput (bfr);
				int bfrHigh = bfr.HighestFrame ();
				bfr.PretendValidEmptyFramesOnPredictedOrMissing (fillWithEmptyInput, bfrHigh);
				while (rollBackLimit > 0 && nextFrame <= polledNextFrame - delayFrames && bfr.AllValid (nextFrame)) {
					for (int i = delayctrls.Count-1; i >= 0; --i) {
						delayctrls [i].pollsis.FromP2P (bfr.GetInputState (i, nextFrame));
					}
					delaySpawnedGame.allowControl = delaySpawnedMode.AllowControl;
					delaySpawnedGame.OnlineDoFrame(1f);

					--rollBackLimit;
					++nextFrame;
					delaySpawnedGame.OnlineUpdateCamera ();
					delaySpawnedMode.UpdateMode (this, delaySpawnedGame);
					if (delaySpawnedMode.Done (this, delaySpawnedGame)) {
						//End the game
						CallGameEndOnce (GameRunner.EndMode.Normal, GameRunner.ErrorMode.None);
						ui.UpdateUI ();
						break;
					}
					ui.UpdateUI ();
				}
				if ((internal_frames % 16) == 0) {
					foreach (OnlineRemoteInput.PlayerError err in remote.GetErrors()) {
						if (err.err != OnlineRemoteInput.Error.None) {
							if (err.err != OnlineRemoteInput.Error.Disconnect || !PlayerDisconnectIsAllowed(err.playerIndex)){
								CallGameEndOnce (EndMode.Error, InterpretOnlineError (err.err));
								ui.UpdateUI ();
								break;
							}
						}
					}
				}
			}
			++internal_frames;
		}


		/// <summary>
		/// A disconnect is accepted only in non-team Stock mode when that player has no stocks
		/// left; the player is then marked for empty input so play continues.
		/// </summary>
		private bool PlayerDisconnectIsAllowed (int playerIndex)
		{
			if (playerIndex < 0) {
				return false;
			}
			if (delaySpawnedMode.ModeType == GameModeSetup.Mode.Stock && delaySpawnedMode.teams == false) {
				if (delaySpawnedGame.stockindex.GetStockCount (playerIndex) == 0) {
					fillWithEmptyInput [playerIndex] = true;
					return true;
				} else {
					return false;
				}
			}
			return false;
		}
	}
}
