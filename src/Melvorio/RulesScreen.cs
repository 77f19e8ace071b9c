/*
 * Lets the player edit match rules through menu controls, then hands the result to a waiting
 * caller or to the game start setup. Show stores the starting configs under DataKey, opens the
 * "battlerules" screen and creates a JobTag through Init. MenuOpen consumes that data, and Setup
 * pushes the values into the controls and wires the change handlers. Each handler edits currMode
 * and sets changed. Done resolves the pending job or, without one, writes changes into the start
 * setup. ShowItems round-trips through the item rules screen using a LocalData snapshot.
 */
using UnityEngine;

namespace Melvorio {
	using Quatevik.Async;
	using Photon.Realtime;

	public class RulesScreen : MenuUpdatable {
		public const string DataKey = "rulesdata";

		[SerializeField] MenuIntSource _mode;
		[SerializeField] MenuIntSource _stocksCounter;
		[SerializeField] MenuIntSource _scoreCounter;
		[SerializeField] MenuIntSource _ballType;
		[SerializeField] MenuIntSource _timeLimit;
		[SerializeField] MenuBoolSource _teams;
		[SerializeField] MenuBoolSource _crits;
		[SerializeField] MenuBoolSource _friendlyFire;
		[SerializeField] MenuActionFunc _onDone;
		[SerializeField] MenuActionFunc _showItems;
		[SerializeField] MenuActionFunc _resetToDefault;
		[SerializeField] MenuUpdateInt timeUpdater;
		[SerializeField] ButtonSFXTrigger _onSettingChangeSound;
		[SerializeField] OnlineConnectionChecker connectionChecker;

		/// <summary>
		/// The order sets the mode control's values: 0 is Stock, 1 is Timed, 2 is Sports.
		/// </summary>
		private static GameModeSetup.Mode[] Modes = new GameModeSetup.Mode[]
			{GameModeSetup.Mode.Stock, GameModeSetup.Mode.Timed, GameModeSetup.Mode.Sports};

		/// <summary>
		/// Frames per minute: timeFrames is divided by this to get minutes, e.g. 7200 frames gives
		/// 2 minutes.
		/// </summary>
		private const int minute = 60 * 60;

		private MenuSystem currSys;
		private MenuSharedState menuState;
		private GameModeSetup.ModeConfig currMode;
		private GameModeSetup.ItemConfig currItems;
		/// <summary>
		/// Set by every setting handler; Done uses it to decide whether to save, and online callers
		/// receive it in the Result.
		/// </summary>
		private bool changed;
		/// <summary>
		/// Non-null while a caller that opened the screen through Show is waiting for the result.
		/// </summary>
		private JobTag<Result> jobTag;

		public class Data {
			public GameModeSetup.ModeConfig setup;
			public GameModeSetup.ItemConfig items;

			public Data(GameModeSetup.ModeConfig setup, GameModeSetup.ItemConfig items) {
				this.setup = setup;
				this.items = items;
			}
		}

		public struct Result {
			public GameModeSetup.ModeConfig mode;
			public GameModeSetup.ItemConfig items;
			public bool changed;

			public Result(GameModeSetup.ModeConfig mode, GameModeSetup.ItemConfig items, bool changed) {
				this.mode = mode;
				this.items = items;
				this.changed = changed;
			}
		}

		/// <summary>
		/// Snapshot kept across the item rules screen, so the pending job and the changed flag
		/// survive this screen being opened again.
		/// </summary>
		private class LocalData : Data {
			public JobTag<Result> jobTag;
			public bool changed;

			public LocalData(GameModeSetup.ModeConfig mode, GameModeSetup.ItemConfig items,
			JobTag<Result> jobTag, bool changed) : base(mode, items) {
				this.jobTag = jobTag;
				this.changed = changed;
			}
		}

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
			currSys = sys;
			menuState = sharedState;
			changed = false;
			invitesTag = InvitesDelegateListener.Activate(gameObject, null, GotInvite);
			Data data = (sharedState.GetData(DataKey) as Data);
			// Battles played without going online don't need the connection checker.
			if (sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.LocalBattle
				|| sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.ArcadeBattle
				|| sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.Training) {
				connectionChecker.Disable();
			}
			// Stored data is consumed once; an open with nothing stored falls back to the game
			// start setup.
			if (data != null) {
				sharedState.ClearData(DataKey);

				// Only a LocalData from ShowItems carries a pending job and a changed flag; plain
				// Data from Show leaves jobTag untouched and changed false.
				LocalData ld = (data as LocalData);
				if (ld != null) {
					jobTag = ld.jobTag;
					changed = ld.changed;
				}

				Setup(data.setup, data.items);
			}
			else {
				GameModeSetup setup = sharedState.retrieveGameStartScript().modesetup;
				Setup(setup.modeCfg, setup.itemCfg);
			}
		}

		public override void MenuClose() {
			if (invitesTag != null) {
				invitesTag.Clear();
			}
		}

		/// <summary>
		/// Called by Show on the fetched screen; the returned job completes when Done resolves it
		/// or an invite rejects it.
		/// </summary>
		private Job<Result> Init() {
			jobTag = new JobTag<Result>();
			return jobTag.Job;
		}

		private void Done(System.Object ctx) {
			if (jobTag != null) {
				// came from online
				JobTag<Result> tag = jobTag;
				// Cleared before resolving, so a second Done takes the offline branch instead of
				// resolving the same tag again.
				jobTag = null;

				currSys.RequestBack();

				tag.Resolve(new Result(currMode, currItems, changed));
			}
			else {
				// Offline, edits are copied into the game start setup only when something changed.
				if (changed) {
					GameModeSetup setup = menuState.retrieveGameStartScript().modesetup;
					setup.modeCfg = currMode;
					setup.itemCfg = currItems;
				}

				currSys.RequestBack();
			}
		}

		private InvitesDelegateListener.Tag invitesTag;

		/// <summary>
		/// An incoming invite clears online lobby data and rejects any pending rules job with a
		/// SystemCancelException before joining.
		/// </summary>
		void GotInvite(MainInvitesListener.Invite invite) {
			Debug.Log("RulesScreen got invite; clear online data");
			OnlineLobbyContent.ClearData(currSys.sharedState);
			
			JobTag<Result> tag = jobTag;
			jobTag = null;
			if (tag != null) {
				tag.Reject(new SystemCancelException("Invite cancel"));
			}

			invite.Join();
		}

		private static GameModeSetup.Mode IntToMode(int v) {
			return Modes[v];
		}

		private static int ModeToInt(GameModeSetup.Mode m) {
			return System.Array.IndexOf(Modes, m);
		}

		private static GameModeSports.Ball IntToBall(int v) {
			return (GameModeSports.Ball)v;
		}

		private static int BallToInt(GameModeSports.Ball b) {
			return (int)b;
		}

		/// <summary>
		/// Timed mode needs a nonzero limit, so a zero time is bumped to 1 minute; Sports forces
		/// teams on, and other modes take the teams toggle.
		/// </summary>
		private void ModeUpdated(int v) {
			currMode.mode = IntToMode(v);
			changed = true;
			GameVOSystem.Instance.EventsHandler.OnModeChanged(currMode.mode);
			if (currMode.mode == GameModeSetup.Mode.Timed && _timeLimit.CurrentValue == 0) {
				_timeLimit.PushValue(1);
			}
			if (currMode.mode == GameModeSetup.Mode.Sports) {
				currMode.teams = true;
			} else {
				currMode.teams = _teams.CurrentValue;
			}
		}

		private void TimeUpdated(int newValue) {
			// Score and time limits can't both be zero. A zero time makes score the end condition
			// and raises the score control's minimum to 1; otherwise the condition is TimeOrScore
			// or Timed, depending on whether a score limit is set.
			if(newValue == 0) {
				currMode.sportsEndCondition = GameModeSports.EndCondition.Score;
				MenuUpdateInt scoreUpdater = _scoreCounter.GetComponentInChildren<MenuUpdateInt>();
				scoreUpdater.SetRange(1, scoreUpdater.GetMaxValue());
				Canvas.ForceUpdateCanvases();
			} else {
				if (currMode.sportsScoreLimit != 0) {
					currMode.sportsEndCondition = GameModeSports.EndCondition.TimeOrScore;
					MenuUpdateInt scoreUpdater = _scoreCounter.GetComponentInChildren<MenuUpdateInt>();
					scoreUpdater.SetRange(0, scoreUpdater.GetMaxValue());
					Canvas.ForceUpdateCanvases();
				} else {
					currMode.sportsEndCondition = GameModeSports.EndCondition.Timed;
					MenuUpdateInt scoreUpdater = _scoreCounter.GetComponentInChildren<MenuUpdateInt>();
					scoreUpdater.SetRange(0, scoreUpdater.GetMaxValue());
					Canvas.ForceUpdateCanvases();
				}
			}
			bool forceZeroForce = false;
			// Minutes before this change, used to tell which way the control wrapped.
			int mins = currMode.timeFrames / minute;
			// Timed mode rejects 0: if the previous minutes were the max, the value becomes 1,
			// otherwise it becomes the max. For example, with max 10, going from 1 to 0 gives 10.
			// The corrected value is pushed back to the control.
			if (currMode.mode == GameModeSetup.Mode.Timed) {
				if (newValue == 0) {
					forceZeroForce = true;
					int maxValue = timeUpdater.GetMaxValue();
					if (mins == maxValue) {
						newValue = 1;
					}
					else {
						newValue = maxValue;
					}
				}
			}

			currMode.timeFrames = newValue * minute;
			changed = true;
			if (forceZeroForce) {
				_timeLimit.PushValue(currMode.timeFrames / minute);
			}
			_onSettingChangeSound.PlaySound();
		}

		private void TeamsUpdated(bool t) {
			currMode.teams = t;
			GameVOSystem.Instance.EventsHandler.OnTeamsModeChanged(t);
			changed = true;
		}

		private void CritsUpdated(bool c) {
			currMode.criticalKOs = c;
			_onSettingChangeSound.PlaySound();
			changed = true;
		}

		private void FriendlyFireUpdated(bool f) {
			currMode.friendlyFire = f;
			_onSettingChangeSound.PlaySound();
			changed = true;
		}

		private void StocksUpdated(int v) {
			currMode.stockLimit = v;
			_onSettingChangeSound.PlaySound();
			changed = true;
		}

		private void ScoreUpdated(int newValue) {
			// Mirror of TimeUpdated: a zero score makes time the end condition and raises the time
			// control's minimum to 1; otherwise the condition is TimeOrScore or Score, depending
			// on whether a time limit is set.
			if (newValue == 0) {
				currMode.sportsEndCondition = GameModeSports.EndCondition.Timed;
				MenuUpdateInt timeUpdater = _timeLimit.GetComponentInChildren<MenuUpdateInt>();
				timeUpdater.SetRange(1, timeUpdater.GetMaxValue());
				Canvas.ForceUpdateCanvases();
			} else {
				if (currMode.timeFrames != 0) {
					currMode.sportsEndCondition = GameModeSports.EndCondition.TimeOrScore;
					MenuUpdateInt timeUpdater = _timeLimit.GetComponentInChildren<MenuUpdateInt>();
					timeUpdater.SetRange(0, timeUpdater.GetMaxValue());
					Canvas.ForceUpdateCanvases();
				} else {
					currMode.sportsEndCondition = GameModeSports.EndCondition.Score;
					MenuUpdateInt timeUpdater = _timeLimit.GetComponentInChildren<MenuUpdateInt>();
					timeUpdater.SetRange(0, timeUpdater.GetMaxValue());
					Canvas.ForceUpdateCanvases();
				}
			}
			currMode.sportsScoreLimit = newValue;
			_onSettingChangeSound.PlaySound();
			changed = true;
		}

		private void BallTypeUpdated(int v) {
			currMode.sportsBallType = IntToBall(v);
			_onSettingChangeSound.PlaySound();
			changed = true;
		}

		/// <summary>
		/// LocalData captures the pending job and changed flag before the item screen opens. On
		/// return it is stored under DataKey so MenuOpen restores them, and the item config is
		/// replaced only when the item screen reports a change.
		/// </summary>
		private void ShowItems(System.Object ctx) {
			MenuSystem sys = currSys;

			// setup generic data that we'll restore if necessary
			LocalData nextData = new LocalData(currMode, currItems, jobTag, changed);

			ItemRulesScreen.Show(sys, currItems).Then(ires => {

				if (ires.changed) {
					nextData.items = ires.itemCfg;
					nextData.changed = true;
				}

				sys.sharedState.StoreData(DataKey, nextData);
				sys.RequestBack();
			}, err => {
				Debug.LogException(err);
			});
		}

		/// <summary>
		/// Restores the default mode config but keeps the item config from the game start setup,
		/// not currItems; running Setup again pushes the defaults into the controls.
		/// </summary>
		private void ResetToDefault(System.Object ctx) {
			GameModeSetup.ModeConfig defaultConfig = menuState.retrieveGameStartScript().modeConfigDefault;
			GameModeSetup setup = menuState.retrieveGameStartScript().modesetup;
			Setup(defaultConfig, setup.itemCfg);
		}

		/// <summary>
		/// Each control gets its value and its handler. Mode goes through the Modes index and time
		/// through whole minutes, e.g. 10800 frames becomes 3. The Done, item and reset buttons are
		/// also bound here.
		/// </summary>
		private void Setup(GameModeSetup.ModeConfig cfg, GameModeSetup.ItemConfig items) {
			currMode = cfg;
			currItems = items;

			_mode.PushAndRegister(ModeToInt(cfg.mode), ModeUpdated);
			_stocksCounter.PushAndRegister(cfg.stockLimit, StocksUpdated);
			_scoreCounter.PushAndRegister(cfg.sportsScoreLimit, ScoreUpdated);
			_ballType.PushAndRegister(BallToInt(cfg.sportsBallType), BallTypeUpdated);
			_timeLimit.PushAndRegister(cfg.timeFrames / minute, TimeUpdated);
			_teams.PushAndRegister(cfg.teams, TeamsUpdated);
			_crits.PushAndRegister(cfg.criticalKOs, CritsUpdated);
			_friendlyFire.PushAndRegister(cfg.friendlyFire, FriendlyFireUpdated);
			_onDone.Func = Done;
			_showItems.Func = ShowItems;
			_resetToDefault.Func = ResetToDefault;
		}

		/// <summary>
		/// Stores the configs for MenuOpen to pick up, opens the screen as a popup or a switch,
		/// then calls Init on it, so the caller receives the job that Done will resolve.
		/// </summary>
		public static Job<Result> Show(MenuSystem sys, GameModeSetup.ModeConfig mode, GameModeSetup.ItemConfig items, bool popup = false) {
			Data data = new Data(mode, items);
			sys.sharedState.StoreData(DataKey, data);
			if (popup)
				return sys.PopupAndFetch<RulesScreen>("battlerules").Then<Result>(rs => rs.Init());
			else return sys.SwitchAndFetch<RulesScreen>("battlerules").Then<Result>(rs => rs.Init());
		}
	}
}
