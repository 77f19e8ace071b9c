/*
 * Runs the character-select menu screen, from opening through player readiness to leaving it.
 * MenuOpen builds the selectable character list and sets up each player slot for the current
 * select mode. It also fills the rules header, and in online modes it subscribes to match join and
 * leave events so the spectator buttons are rebuilt. Each Update frame collects the controllers
 * held by active cursors and gives stick-moving controllers to empty visible slots. The same frame
 * checks readiness, starts the screen switch on a start press, and sends back and option presses
 * to the back-hold filler, the rules screen or the spectators window. Slot setups pass between
 * screens through MenuSharedState: StorePlayers writes them before leaving, and SetPreviousSetups
 * rebuilds the slots from them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Melvorio
{
    public class SetUpGame : MenuUpdatable
	{
		/// <summary>
		/// Refilled every Update with the controllers currently held by active cursors, so
		/// stick-moving controllers already in use are not handed out twice.
		/// </summary>
		private List<GameController> assignedCtrls = new List<GameController>();

		/// <summary>
		/// Refilled every Update with stick-moving controllers not in assignedCtrls;
		/// GetFreeController consumes it front to back.
		/// </summary>
		private List<GameController> movingCtrls = new List<GameController>();

		[HideInInspector] public GameInput playerInput = new GameInput();

		/// <summary>
		/// Canvas rect size multiplied by its local scale, measured once in Start.
		/// </summary>
		public float panelWidth
		{
			get; private set;
		}
		public float panelHeight
		{
			get; private set;
		}

		/// <summary>
		/// Per-slot player choices; StorePlayers hands these same objects to MenuSharedState.
		/// </summary>
		public class PlayerSetup
		{
			public GameController ctrl = null;
			public bool active = false;
			public bool cpu = false;
			/// <summary>
			/// CPU level starts at 5 for every new setup.
			/// </summary>
			public int cpuLevel = 5;
			public Character selCharacter = null;
			public int skin = 0;
			public int color = 0;
			public int team = 0;
			public Color slotColor;

			public PlayerSetup(int team, Character charData)
			{
				this.team = team;
				selCharacter = charData;
			}

			/// <summary>
			/// Marks the slot as taking part and records whether it is CPU-driven; Deactivate
			/// resets both flags.
			/// </summary>
			public void Activate(bool asCpu)
			{
				active = true;
				cpu = asCpu;
			}

			public void Deactivate()
			{
				active = false;
				cpu = false;
			}
		}

		public enum State
		{
			Opening,
			Present,
			Closing,
			Closed
		}

		public class Character
		{
			public string id = null;
			public string[] skins = null;
			public int[] colors = null;
			public CharacterMetaData cmd = null;
			public int charIdx = 0;

			/// <summary>
			/// After Clear, charIdx is -1 rather than the field's initial 0, so a cleared character
			/// is distinct from the first entry of characterMetas.
			/// </summary>
			public void Clear()
			{
				id = null;
				skins = null;
				colors = null;
				cmd = null;
				charIdx = -1;
			}

			/// <summary>
			/// A null metadata clears the record instead of failing. Otherwise charIdx is the
			/// position of chmd in data.characterMetas (-1 if absent), and each skin gets its id
			/// plus a color count equal to that skin's number of localized names, e.g. a skin with
			/// 4 locNames gives colors[i] = 4.
			/// </summary>
			public void Setup(CharacterMetaData chmd, GameMetaData data)
			{
				if (chmd == null)
				{
					Clear();
					return;
				}
				cmd = chmd;
				id = chmd.id;
				charIdx = Array.IndexOf(data.characterMetas, chmd);
				skins = new string[chmd.skins.Length];
				colors = new int[chmd.skins.Length];
				for (int i = 0; i < skins.Length; i++)
				{
					skins[i] = chmd.skins[i].id;
					colors[i] = chmd.skins[i].locNames.Length;
				}
			}
		}

		public RectTransform canvasRect;
		public CharacterMetaData randomChar;
		public PlayerSlotContainer[] PlayerSlots;
		public GameObject SpectatorsObject;

		[SerializeField] private MenuAction switchScreen;
		public Animation transitionOut;
		public string AnimID;

		/// <summary>
		/// Not read anywhere in this class.
		/// </summary>
		private float transitionDuration;

		public GameMetaData Metadata { get { return metadata; } }

		[SerializeField] private CursorMovement[] playerCursors;

		[SerializeField] private SetCharacterSlots setCharacterSlots;

		[SerializeField] private SetCharacterSelectMode characterSelectMode;

		[SerializeField] private Animator readyAnim;

		[SerializeField] private GameModeSetup.Mode[] validCycleModes;
		[SerializeField] private CSHeaderModeSelect ModeSel;
		[SerializeField] private GameMetaData metadata;
		[SerializeField] private CharacterSelectScreen mainScreen;
		[SerializeField] private BackButtonFiller backButtonFiller;

		[SerializeField] private MenuTextContent battleModeText;
		[SerializeField] private MenuTextContent stocksText;
		[SerializeField] private MenuTextContent timeText;
		[SerializeField] private MenuTextContent ballText;
		[SerializeField] private MenuTextContent pointsText;

		[SerializeField] private bool showDLCCharacters;

		[SerializeField] private Transform arcadePlayerSlotPosition;
		[SerializeField] private Transform onlinePlayerSlotPosition;

		[SerializeField] private GameObject rulesNavigationButton;
		[SerializeField] private GameObject spectatorsNavigationButton;

		[SerializeField] private TextMeshProUGUI arcadeDifficultyText;

		[SerializeField] private SpectatorButton spectatorButtonPrefab;
		[SerializeField] private Transform spectatorsButtonParent;
		private List<SpectatorButton> spectatorButtonsList = new List<SpectatorButton>();

		[SerializeField] private OnlineMatchInfo onlineMatchInfo;
		[SerializeField] private MenuInputFlow spectatorsInputFlow;
		[SerializeField] private MenuActionFunc onPressedCloseSpectatorsWindow;
		[SerializeField] private GameObject noSpectatorsMessage;

		[SerializeField] private OnlineConnectionChecker connectionChecker;

		[SerializeField] private ButtonImage backButtonImage;
		[SerializeField] private ButtonImage rulesButtonImage;
		[SerializeField] private ButtonImage spectatorsButtonImage;
		[SerializeField] private ButtonImage startButtonImage;

		[SerializeField] private GameObject onlineOpponents;
		[SerializeField] private List<OnlineOpponentTab> onlineOpponentSlotsList;

		public UnityEngine.UI.Image arcadeSelectedCharacterMedal;
		public TextMeshProUGUI arcadeSelectedCharacterBestTimeText;
		public GameObject arcadeSelectedCharacterBestTimeLabel;

		public ArcadeDifficultySettings ArcadeDifficultySettings;

		public List<CharacterMetaData> SelectableCharacters { get; private set; }
		public MenuSharedState sharedState { get; set; }
		public int ArcadeDifficulty { get; set; }
		private MenuSystem menuSys;
		private MenuSystem.UpdContext updCon;

		public ButtonSFXTrigger BackButtonSound;

		private bool finishedPressingBack;
		private bool areAllReadyOld = false;
		private bool transitioningToStageSelect;

		private GameStartScript gameStartScript;

		/// <summary>
		/// Uses the cached script, which MenuOpen sets from sharedState, and searches parent
		/// objects only when it is still null.
		/// </summary>
		private GameStartScript GetGameStartScript()
		{
			if (gameStartScript == null)
			{
				gameStartScript = GetComponentInParent<GameStartScript>();
			}
			return gameStartScript;
		}

		public Color SlotColor(int idx)
		{
			return GetGameStartScript().SlotColor(idx);
		}

		public Color SlotColor(int idx, int team, bool teamsActive)
		{
			return GetGameStartScript().SlotColor(idx, team, teamsActive);
		}

		/// <summary>
		/// Steps through validCycleModes with wrap-around in both directions. If the current mode
		/// is not in the list, IndexOf gives -1, so dir +1 lands on the first entry and dir -1
		/// gives -2, which wraps to the last. The new mode is pushed to the header with
		/// ModeSel.Apply.
		/// </summary>
		public void CycleMode(int dir)
		{
			GameModeSetup modesetup = sharedState.gameStartScript.modesetup;
			int mIdx = Array.IndexOf(validCycleModes, modesetup.modeCfg.mode);
			mIdx += dir;
			if (mIdx < 0)
			{
				mIdx = validCycleModes.Length - 1;
			}
			else if (mIdx >= validCycleModes.Length)
			{
				mIdx = 0;
			}
			modesetup.modeCfg.mode = validCycleModes[mIdx];
			ModeSel.Apply(modesetup.modeCfg);
		}

		/// <summary>
		/// Wraps only by one step: any value below min becomes max and any value above max becomes
		/// min, e.g. (0,1,99) gives 99 and (100,1,99) gives 1.
		/// </summary>
		private static int CycleInt(int val, int min, int max)
		{
			if (val < min)
			{
				return max;
			}
			else if (val > max)
			{
				return min;
			}
			return val;
		}

		/// <summary>
		/// Adds amount to the setting that matters for the current mode, wrapped to 1..99, and
		/// refreshes the header; other modes change nothing but still call Apply.
		/// </summary>
		public void AddModeDetail(int amount)
		{
			GameModeSetup modesetup = sharedState.gameStartScript.modesetup;
			GameModeSetup.Mode mode = modesetup.modeCfg.mode;
			switch (mode)
			{
				case GameModeSetup.Mode.Timed:
					// Time is changed in whole units of 3600 frames, the unit SetBattleModeText
					// shows as minutes. For example, 10800 frames with amount +1 gives 3+1=4, so
					// 14400; at 99, +1 wraps to 1 (3600 frames).
					int time = CycleInt((modesetup.modeCfg.timeFrames / 3600) + amount, 1, 99) * 3600;
					modesetup.modeCfg.timeFrames = time;
					break;

				case GameModeSetup.Mode.Stock:
					int stocks = CycleInt(modesetup.modeCfg.stockLimit + amount, 1, 99);
					modesetup.modeCfg.stockLimit = stocks;
					break;

				case GameModeSetup.Mode.Sports:
					int scoreLimit = CycleInt(modesetup.modeCfg.sportsScoreLimit + amount, 1, 99);
					modesetup.modeCfg.sportsScoreLimit = scoreLimit;
					break;
			}
			ModeSel.Apply(modesetup.modeCfg);
		}

		private void Awake()
		{
			// Hides every slot object at load; slots appear again only through code outside this
			// method.
			foreach (PlayerSlotContainer psc in PlayerSlots)
			{
				psc.gameObject.SetActive(false);
			}
		}

		public void Start()
		{
			panelWidth = this.canvasRect.rect.width * this.canvasRect.localScale.x;
			panelHeight = this.canvasRect.rect.height * this.canvasRect.localScale.y;
		}

		/// <summary>
		/// Online modes and arcade exclude the CPU state, so slots there can only be empty or
		/// human; all other modes also allow CPU slots.
		/// </summary>
		private static PlayerSlotContainer.State[] ValidStatesForMode(CharacterSelectScreen.Mode mode)
		{
			switch (mode)
			{
				case CharacterSelectScreen.Mode.OnlineQuickplay:
				case CharacterSelectScreen.Mode.OnlineLobby:
				case CharacterSelectScreen.Mode.OnlineCompetitive:
				case CharacterSelectScreen.Mode.ArcadeBattle:
					return new PlayerSlotContainer.State[]
					{
						PlayerSlotContainer.State.NoneSlot,
						PlayerSlotContainer.State.PlayerSlot
					};
			}

			return new PlayerSlotContainer.State[]
			{
				PlayerSlotContainer.State.NoneSlot,
				PlayerSlotContainer.State.PlayerSlot,
				PlayerSlotContainer.State.CPUSlot
			};
		}

		/// <summary>
		/// Works on a copy of characterMetas, walking it backwards so RemoveAt does not skip the
		/// entry after a removed one; DLC characters are removed here in every case.
		/// </summary>
		public static List<CharacterMetaData> GetValidCharacters(GameMetaData gameMetaData)
		{
			List<CharacterMetaData> list = new List<CharacterMetaData>(gameMetaData.characterMetas);

			for (int i = list.Count - 1; i >= 0; i--)
			{
				CharacterMetaData cmd = list[i];
				if (cmd.id == "char_cb")
				{
					// codebreaker not playable
					list.RemoveAt(i);
				}
				else if (cmd.isDLC)
				{
					list.RemoveAt(i);
				}
			}
			return list;
		}

		/// <summary>
		/// Returns the base characters with the random-pick entry added at the end when one is
		/// assigned.
		/// </summary>
		private CharacterMetaData[] CharacterMetasForMode(CharacterSelectScreen.Mode mode, List<CharacterMetaData> baseChars)
		{
			List<CharacterMetaData> list = new List<CharacterMetaData>(baseChars);

			if (randomChar != null)
			{
				list.Add(randomChar);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Must run before Update relies on sharedState, gameStartScript and menuSys. It resets the
		/// leaving flags so a reopened screen accepts input again.
		/// </summary>
		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
		{
			menuSys = sys;
			this.sharedState = sharedState;
			this.gameStartScript = sharedState.gameStartScript;
			transitioningToStageSelect = false;
			finishedPressingBack = false;

			CharacterSelectScreen.Mode mode = sharedState.retrieveCharacterSelectMode();
			GameVOSystem.Instance.EventsHandler.OnCharacterSelectScreen(mode);

			SelectableCharacters = GetValidCharacters(metadata);
			setCharacterSlots.Apply(CharacterMetasForMode(mode, SelectableCharacters), this);
			characterSelectMode.SetModeObjects(mode, sharedState);

			// Arcade always runs without teams, so team grouping cannot block AreAllReady.
			if (mode == CharacterSelectScreen.Mode.ArcadeBattle)
			{
				gameStartScript.modesetup.modeCfg.teams = false;
			}

			// Training gets a fixed layout: slot 0 may be human, slot 1 may only be a CPU, and
			// every slot from 2 onward can only stay empty.
			if (mode == CharacterSelectScreen.Mode.Training)
			{
				PlayerSlots[0].Setup(0, mode, new PlayerSlotContainer.State[] {
					PlayerSlotContainer.State.NoneSlot,
					PlayerSlotContainer.State.PlayerSlot
				}, this.SlotChanged, this);
				PlayerSlots[1].Setup(1, mode, new PlayerSlotContainer.State[] {
					PlayerSlotContainer.State.NoneSlot,
					PlayerSlotContainer.State.CPUSlot
				}, this.SlotChanged, this);
				PlayerSlotContainer.State[] state_none = { PlayerSlotContainer.State.NoneSlot };
				for (int slot_idx = 2; slot_idx < PlayerSlots.Length; ++slot_idx)
				{
					PlayerSlots[slot_idx].Setup(slot_idx, mode, state_none, this.SlotChanged, this);
				}
			}
			else
			{
				var validStates = ValidStatesForMode(mode);

				// Non-training modes rebuild slots from the setups stored in sharedState, with
				// states limited by ValidStatesForMode.
				SetPreviousSetups();
			}

			if (mode != CharacterSelectScreen.Mode.OnlineCompetitive && mode != CharacterSelectScreen.Mode.OnlineLobby && mode != CharacterSelectScreen.Mode.OnlineQuickplay)
			{
				// Not in Online Mode for competitive
				connectionChecker.Disable();
			}

			ModeSel.Apply(sharedState.gameStartScript.modesetup.modeCfg);
			SetBattleModeText();

			if (!CanOpenRules())
            {
				this.rulesNavigationButton.SetActive(false);
			}

			if (sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.ArcadeBattle)
            {
				UpdateArcadeDifficultyText();

				// Moves slot 0 under the arcade anchor; SetParent with false keeps local values,
				// so localPosition is then zeroed to sit exactly on the anchor.
				Transform playerslotContainerTr = this.PlayerSlots[0].transform;
				playerslotContainerTr.SetParent(arcadePlayerSlotPosition, false);
				playerslotContainerTr.localPosition = Vector3.zero;
            }

			this.spectatorsNavigationButton.SetActive(false);
			if (CharacterSelectScreen.ModeIsOnline(mode))
            {
				this.spectatorsNavigationButton.SetActive(true);

				OnlineLobby.Match currMatch = this.onlineMatchInfo.currMatch;
				// Any user joining or leaving the match rebuilds the spectator buttons; MenuClose
				// removes these handlers so they do not pile up across reopenings.
				currMatch.OnUserJoined += this.UserMatchUpdate;
				currMatch.OnUserLeft += this.UserMatchUpdate;

				this.SetupSpectatorsWindow();

				Transform playerslotContainerTr = this.PlayerSlots[0].transform;
				playerslotContainerTr.SetParent(onlinePlayerSlotPosition, false);
				playerslotContainerTr.localPosition = Vector3.zero;

				onlineOpponents.SetActive(true);

				// Shows one tab per remote player and fills in the local player's rank and badge
				// on slot 0.
				UpdateOnlineOpponentTabs(this.onlineMatchInfo);

				currMatch.LocalUser.LocalStatus = OnlineLobby.LocalStatus.CharacterSelect;
			}
		}

		/// <summary>
		/// Detaches only in online modes and only when a match is still present.
		/// </summary>
		public override void MenuClose()
		{
			if (CharacterSelectScreen.ModeIsOnline(sharedState.retrieveCharacterSelectMode()))
            {
				if (onlineMatchInfo != null && onlineMatchInfo.currMatch != null)
                {
					OnlineLobby.Match currMatch = this.onlineMatchInfo.currMatch;
					currMatch.OnUserJoined -= this.UserMatchUpdate;
					currMatch.OnUserLeft -= this.UserMatchUpdate;
				}
			}
		}

		private void UserMatchUpdate(OnlineLobby.User user)
        {
			this.SetupSpectatorsWindow();
        }

		/// <summary>
		/// Logs and returns when no match is available. Otherwise it destroys every previously
		/// built button, then creates one per current spectator, so repeated calls never duplicate
		/// buttons. With zero spectators, only the empty message is shown.
		/// </summary>
		private void SetupSpectatorsWindow()
		{
			if (this.onlineMatchInfo == null)
			{
				Debug.LogError("SetUpGame has no onlineMatchInfo", this);
				return;
			}
			
			if (this.onlineMatchInfo.currMatch == null)
			{
				Debug.LogError("SetUpGame.onlineMatchInfo has no currMatch", this);
				return;
			}

			// First Reset Spectator Buttons
			foreach (SpectatorButton spectatorButton in this.spectatorButtonsList)
			{
				Destroy(spectatorButton.gameObject);
			}

			this.spectatorButtonsList.Clear();

			List<OnlineLobby.User> spectatorsList = new List<OnlineLobby.User>();
			this.onlineMatchInfo.currMatch.GetSpectators(spectatorsList);

			foreach (OnlineLobby.User user in spectatorsList)
			{
				SpectatorButton spectatorButton = Instantiate(this.spectatorButtonPrefab, this.spectatorsButtonParent, false);
				spectatorButton.transform.localPosition = Vector3.zero;
				spectatorButton.Initialize(user, this);
				this.spectatorButtonsList.Add(spectatorButton);
			}

			if (spectatorsList.Count == 0)
            {
				this.noSpectatorsMessage.SetActive(true);
            }
			else
            {
				this.noSpectatorsMessage.SetActive(false);
			}
		}

		public void OnPressedSpectatorButton(SpectatorButton spectatorButton)
		{
			Debug.Log("Pressed Player Profile");

			OnlineManagePlayer.RequestPlatformID(spectatorButton.User);
		}

		/// <summary>
		/// Online modes read the rules from the current match and other modes read the local mode
		/// setup. Arcade and training show only a header and hide all rule details through
		/// ruleinfo_off. Quickplay and competitive show their own headers, and the rest show "teams
		/// or free-for-all - mode name".
		/// </summary>
		private void SetBattleModeText()
		{
			GameModeSetup.ModeConfig modeCfg;
			if (CharacterSelectScreen.ModeIsOnline(sharedState.retrieveCharacterSelectMode()))
			{
				modeCfg = onlineMatchInfo.currMatch.Rules.mode;
			}
			else
			{
				modeCfg = sharedState.gameStartScript.modesetup.modeCfg;
			}

			string rulesText;

			bool ruleinfo_off = false;
			if (sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.ArcadeBattle)
			{
				rulesText = Localization.menu_header_arcade;
				ruleinfo_off = true;
			}
			else if (sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.Training)
			{
				rulesText = Localization.mode_training;
				ruleinfo_off = true;
			}
			else if (CharacterSelectScreen.ModeIsOnline(sharedState.retrieveCharacterSelectMode()) &&
				sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.Quickplay)
            {
				rulesText = Localization.online_quick;
			}
			else if (CharacterSelectScreen.ModeIsOnline(sharedState.retrieveCharacterSelectMode()) &&
				sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.Competitive)
            {
				rulesText = Localization.online_competitive;
			}
			else
			{
				string gameModeName = GameModeSetup.GetModeLocalizedName(modeCfg.mode);
				string ffa_team = Localization.rules_freeforall;
				if (modeCfg.teams)
				{
					ffa_team = Localization.rules_teams;
				}
				rulesText = ffa_team + " - " + gameModeName;
			}

			battleModeText.SetString(rulesText);

			// The stock count is shown only for a nonzero stock limit in a mode other than sports
			// or timed.
			if (modeCfg.stockLimit == 0 || modeCfg.mode == GameModeSetup.Mode.Sports || modeCfg.mode == GameModeSetup.Mode.Timed || ruleinfo_off)
			{
				stocksText.gameObject.SetActive(false);
			}
			else
			{
				stocksText.gameObject.SetActive(true);
				stocksText.SetString("x" + modeCfg.stockLimit.ToString());
			}

			if (modeCfg.timeFrames == 0 || ruleinfo_off)
			{
				timeText.gameObject.SetActive(false);
			}
			else
			{
				timeText.gameObject.SetActive(true);
				// Shown as whole minutes, e.g. 10800 frames becomes "3:00".
				timeText.SetString((modeCfg.timeFrames / 3600).ToString() + ":00");
			}

			if (modeCfg.mode != GameModeSetup.Mode.Sports || ruleinfo_off)
			{
				pointsText.gameObject.SetActive(false);
				ballText.gameObject.SetActive(false);
			}
			else
			{
				if (modeCfg.sportsEndCondition == GameModeSports.EndCondition.Score ||
					modeCfg.sportsEndCondition == GameModeSports.EndCondition.TimeOrScore)
				{
					pointsText.gameObject.SetActive(true);
					pointsText.SetString(modeCfg.sportsScoreLimit.ToString());
				}

				ballText.gameObject.SetActive(true);
				// The localization key ends with the ball type's numeric enum value.
				ballText.SetString(Localization.GetText(string.Format("rules_ball_type_{0}", (int)modeCfg.sportsBallType)));
			}
		}

		/// <summary>
		/// Without a shared state, two ready players are required.
		/// </summary>
		private int MinReadyNum()
		{
			if (sharedState != null)
			{
				CharacterSelectScreen.Mode mode = sharedState.retrieveCharacterSelectMode();
				if (mode == CharacterSelectScreen.Mode.ArcadeBattle ||
					mode == CharacterSelectScreen.Mode.OnlineQuickplay ||
					mode == CharacterSelectScreen.Mode.OnlineLobby ||
					mode == CharacterSelectScreen.Mode.OnlineCompetitive)
				{
					//arcade always one man for signle player, to prevent forced PvP
					return 1;
				}
			}
			return 2;
		}

		/// <summary>
		/// Callback given to every slot's Setup; passes the slot's index, setup and character to
		/// the main screen.
		/// </summary>
		private void SlotChanged(PlayerSlotContainer slot)
		{
			mainScreen.SlotUpdated(slot.playerSlotIndex, slot.PlayerSetup, slot.Character);
		}

		/// <summary>
		/// Removes the controller it returns, so a controller goes to at most one slot per frame;
		/// an empty list gives null.
		/// </summary>
		private GameController GetFreeController(List<GameController> freeControllers)
		{
			if (freeControllers.Count > 0)
			{
				GameController ctrl = freeControllers[0];
				freeControllers.RemoveAt(0);
				return ctrl;
			}
			return null;
		}

		/// <summary>
		/// Only active cursors with a controller count. A controller no longer registered is
		/// swapped for its current registered object before being listed.
		/// </summary>
		private void GetAssignedControllers(List<GameController> controls)
		{
			foreach (CursorMovement cursorMov in playerCursors)
			{
				if (cursorMov.cursorActive && cursorMov.controller != null)
				{
					if (!Controllers.ControllerRegistered(cursorMov.controller))
					{
						// Check to "release" cached controllers and be sure to get actual controller objects
						cursorMov.AssignController(Controllers.ReassignController(cursorMov.controller));
					}
					controls.Add(cursorMov.controller);
				}
			}
		}

		/// <summary>
		/// Fills controls with every controller moving a stick, then removes each one already in
		/// assignedCtrls.
		/// </summary>
		private void GetUnassignedMovingControllers(List<GameController> controls, List<GameController> assigned)
		{
			Controllers.GetControllersMovingStick(ref controls);
			if (controls.Count > 0)
			{
				foreach (GameController assignedCtrl in assignedCtrls)
				{
					controls.Remove(assignedCtrl);
				}
			}
		}

		/// <summary>
		/// The controller lists are rebuilt before slot assignment so they reflect this frame's
		/// input. Assignment stops once the start press has begun the switch to the next screen.
		/// </summary>
		private void Update()
		{
			assignedCtrls.Clear();
			GetAssignedControllers(assignedCtrls);
			movingCtrls.Clear();
			GetUnassignedMovingControllers(movingCtrls, assignedCtrls);

			if (transitioningToStageSelect == false)
            {
				bool sharedButtonsBool = false;
				var cntControls = 0;
				for (int i = 0; i < PlayerSlots.Length; i++)
				{
					// playerCursors is indexed in step with PlayerSlots, so it needs at least as
					// many entries.
					var cm = playerCursors[i];
					var ps = PlayerSlots[i].PlayerSetup;
					if (ps.ctrl == null)
					{
						if (PlayerSlots[i].gameObject.activeSelf)
						{
							// Only a visible, empty slot without a controller can take a free
							// moving controller; if none is free, its cursor is switched off.
							if (PlayerSlots[i].state == PlayerSlotContainer.State.NoneSlot)
							{
								GameController newCtrl = GetFreeController(movingCtrls);
								if (newCtrl != null)
								{
									newCtrl.LoadSavedConfig();
									// In training, a controller that arrives for a slot after 0 is
									// taken from the free list and has its config loaded, but is
									// not attached, so only slot 0 gets a human cursor.
									if (sharedState.retrieveCharacterSelectMode() != CharacterSelectScreen.Mode.Training || i <= 0)
									{
										ps.ctrl = newCtrl;
										ps.slotColor = SlotColor(i);
										cm.Activate(i, ps.ctrl, SlotColor(i), this.CursorClickedNo);
									}
								}
								else
								{
									if (cm.cursorActive)
									{
										cm.Deactivate();
									}
								}
							}
						}
					}
					else
					{
						cm.Refresh(menuSys);
						++cntControls;
						// Check shared buttons image activation
						if (sharedButtonsBool == false)
						{
							SetSharedButtonImagesController(ps.ctrl);
							sharedButtonsBool = true;
						}
					}
				}
			}

			Controllers.PollMenuWithEverything(ref playerInput);
			BufferHelp.SlicedBuffer menuBuffer = playerInput.GetBuffer();

			bool areAllReady = AreAllReady();

			if (areAllReady)
			{
				readyAnim.gameObject.SetActive(true);
				// Comparing with last frame's result makes the "Ready" animation and sound fire
				// once, when readiness becomes true, rather than every frame.
				if (!areAllReadyOld)
				{
					readyAnim.Play("Ready");
					GameUISfxSystem.Instance.PlaySound("Ready");
				}
				if (Controllers.MenuStart(menuBuffer))
				{
					// Set before storing so that from the next frame on no more controllers are
					// assigned to slots.
					transitioningToStageSelect = true;

					// Slots must be stored before the switch so the next screen reads the current
					// choices.
					StorePlayers();
					
					this.sharedState.readyToSetSetups = true;
					// Relies on updCon having been supplied earlier through MenuStateUpdate.
					switchScreen.Happen(updCon);
					GameUISfxSystem.Instance.PlaySound("ReadyConfirm");
				}
			}
			else
			{
				if (readyAnim.gameObject.activeInHierarchy)
				{
					readyAnim.Play("Cancel");
				}
			}
			areAllReadyOld = areAllReady;

			List<PlayerSlotContainer> allActivePlayers = GetActivePlayerSlots();

			bool backButtonPressed = false;
			bool rulesButtonPressed = false;

			PlayerSlotContainer spectatorsMenuPressedSlotContainer = null;

			// With any non-empty slot, only slots whose bindings window is closed may trigger back
			// or options. With none, the shared menu buffer is used, and a held back also counts.
			if (allActivePlayers.Count > 0)
			{
				List<PlayerSlotContainer> playersFree = GetPlayersOutsideOfControlsMenu();

				if (PlayerFromListPressingAction(playersFree, MenuAction.ActionButton.No) != null)
				{
					backButtonPressed = true;
				}

				spectatorsMenuPressedSlotContainer = PlayerFromListPressingAction(playersFree, MenuAction.ActionButton.Opt1);
				if(spectatorsMenuPressedSlotContainer != null)
				{
					// The cast uses UnityEngine.Object's bool conversion, so it is true when some
					// free slot's cursor has Opt1 down.
					rulesButtonPressed = (bool) PlayerFromListPressingAction(playersFree, MenuAction.ActionButton.Opt1);
				}
			}
			else
			{
				backButtonPressed = Controllers.MenuNo(menuBuffer) || Controllers.MenuNoHold(menuBuffer);
				rulesButtonPressed = Controllers.MenuOpt1(menuBuffer);
			}

			// The filler is told every frame whether back is held. A back press also closes the
			// spectators window if it is open, since Func is set only while it is shown.
			if (backButtonPressed)
			{
				OnPressingBack();

				if (onPressedCloseSpectatorsWindow.Func != null)
				{
					onPressedCloseSpectatorsWindow.Func(null);
				}
			}
			else
			{
				OnReleasedBack();
			}

			if(rulesButtonPressed)
			{
				if (CanOpenRules())
				{
					GoToBattleRules();
				}
				else if (CharacterSelectScreen.ModeIsOnline(sharedState.retrieveCharacterSelectMode()))
				{
					CursorMovement pressingCursor = null;
					if (spectatorsMenuPressedSlotContainer)
                    {
						pressingCursor = spectatorsMenuPressedSlotContainer.playerCursor;
					}

					OnPressedSpectators(pressingCursor);
				}
			}

			// finishedPressingBack makes a completed hold leave the screen only once. Arcade
			// returns straight to the main menu, and other modes go back one screen.
			if (finishedPressingBack == false && backButtonFiller.Filled)
			{
				if (BackButtonSound != null)
				{
					BackButtonSound.PlaySound();
				}
				finishedPressingBack = true;

				if (sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.ArcadeBattle)
                {
					menuSys.RequestSwitchScreen("mainmenu");
				}
				else
                {
					menuSys.RequestBack();
				}
			}
		}

		private void SetSharedButtonImagesController(GameController gameController)
        {
			backButtonImage.controller = gameController;
			rulesButtonImage.controller = gameController;
			spectatorsButtonImage.controller = gameController;
			startButtonImage.controller = gameController;
		}

		/// <summary>
		/// Returns the first slot in list order whose cursor has the button down, or null.
		/// </summary>
		private PlayerSlotContainer PlayerFromListPressingAction(List<PlayerSlotContainer> playerList,
			MenuAction.ActionButton action)
		{

			PlayerSlotContainer pressingSlot = null;
			foreach (PlayerSlotContainer playerSlot in playerList)
			{
				if (playerSlot.playerCursor.menuInput.IsButtonDown(action))
				{
					pressingSlot = playerSlot;
					break;
				}
			}

			return pressingSlot;
		}
		
		/// <summary>
		/// Includes empty slots as well; the only test is that the slot's bindings window is
		/// closed.
		/// </summary>
		private List<PlayerSlotContainer> GetPlayersOutsideOfControlsMenu()
		{
			List<PlayerSlotContainer> validSlots = new List<PlayerSlotContainer>();

			foreach (PlayerSlotContainer slot in this.PlayerSlots)
            {
				if (slot.bindingsWindow.gameObject.activeSelf == false)
				{
					validSlots.Add(slot);
				}
            }

			return validSlots;
		}

		/// <summary>
		/// Counts every slot that is not empty, CPU slots included.
		/// </summary>
		private List<PlayerSlotContainer> GetActivePlayerSlots()
		{
			List<PlayerSlotContainer> activeSlots = new List<PlayerSlotContainer>();

			foreach (PlayerSlotContainer slot in this.PlayerSlots)
            {
				if (slot.state != PlayerSlotContainer.State.NoneSlot)
				{
					activeSlots.Add(slot);
				}
            }

			return activeSlots;
		}

		/// <summary>
		/// Stores the slots first so the choices survive the trip to the rules screen.
		/// </summary>
		public void GoToBattleRules()
		{
			StorePlayers();
			menuSys.RequestSwitchScreen("battlerules", null, true);
		}

		/// <summary>
		/// The spectators window takes over this cursor's input through an override. The close
		/// callback captures the same cursor so the matching override is popped later.
		/// </summary>
		private void OnPressedSpectators(CursorMovement playerCursor)
		{
			if (playerCursor == null) return;

			playerCursor.PushInputOverride(this.spectatorsInputFlow);

			this.onPressedCloseSpectatorsWindow.Func = delegate (object a)
			{
				this.OnPressedCloseSpectators(playerCursor);
			};

			SpectatorsObject.SetActive(true);
		}

		private void OnPressedCloseSpectators(CursorMovement playerCursor)
		{
			if (playerCursor == null) return;

			playerCursor.PopInputOverride(this.spectatorsInputFlow);

			// Clearing Func stops Update from closing the window again on later back presses.
			this.onPressedCloseSpectatorsWindow.Func = null;

			SpectatorsObject.SetActive(false);
		}

		private void OnPressingBack()
		{
			backButtonFiller.PressingBack = true;
		}

		private void OnReleasedBack()
		{
			backButtonFiller.PressingBack = false;
		}

		/// <summary>
		/// If the cursor has no slot handling to pop, a back click on a slot whose character is
		/// chosen clears that choice, but only when the cursor holds no token. The slot's token is
		/// then handed back to the cursor and its colliders reset. If a slot handling was popped,
		/// the slot is cleared directly.
		/// </summary>
		private void CursorClickedNo(CursorMovement cursor)
		{
			var psc = cursor.ActiveSlot;
			if (!cursor.PopSlotHandling())
			{
				if (psc != null && psc.characterIsSelected && cursor.currentPlayerToken == null)
				{
					psc.Clear();
					cursor.SetCurrentPlayerToken(psc.playerToken);
					cursor.ResetColliders();
				}
			}
			else
			{
				psc.Clear();
			}
		}

		private void CheckPlayerSetups()
		{
			if (sharedState.readyToSetSetups)
			{
				SetPreviousSetups();
				sharedState.readyToSetSetups = false;
			}
		}

		/// <summary>
		/// Freeing the controller lets Update give the slot a new stick-moving controller on a
		/// later frame.
		/// </summary>
		public void DeactivePlayer(PlayerSlotContainer slot)
		{
			if (slot.PlayerSetup.ctrl != null)
			{
				slot.PlayerSetup.ctrl = null;
				playerCursors[slot.playerSlotIndex].Deactivate();
			}
		}

		public override void MenuStateUpdate(MenuSystem.UpdContext upd)
		{
			updCon = upd;
		}

		/// <summary>
		/// The array holds the slots' own PlayerSetup objects, so Deactivate on an inactive slot
		/// also changes that slot's setup before it is stored.
		/// </summary>
		public void StorePlayers()
		{
			PlayerSetup[] setups = new PlayerSetup[PlayerSlots.Length];
			for (int i = 0; i < PlayerSlots.Length; i++)
			{
				var psc = PlayerSlots[i];

				setups[i] = psc.PlayerSetup;
				if (!psc.isActive)
				{
					setups[i].Deactivate();
				}
			}

			sharedState.StorePlayerSetup(setups);
		}

		/// <summary>
		/// Returns false at the first active slot that is not ready or whose cursor is in a sub
		/// menu. Local team battles also need at least two different team values: three players all
		/// on team 0 give one team and fail. No active slots gives 0 ready, below the minimum.
		/// </summary>
		public bool AreAllReady()
		{
			int readyPlayers = 0;
			var teams = gameStartScript.modesetup.modeCfg.teams;
			List<int> teamPopulation = new List<int>();
			for (int i = 0; i < PlayerSlots.Length; i++)
			{
				var psc = PlayerSlots[i];
				if (psc.isActive)
				{
					if (!teamPopulation.Contains(psc.PlayerSetup.team))
					{
						teamPopulation.Add(psc.PlayerSetup.team);
					}
					if (psc.isReady == false)
					{
						return false;
					}
					if (playerCursors[i].IsInSubMenu)
					{
						return false;
					}
					++readyPlayers;
				}
			}
			if (sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.LocalBattle && teams)
			{
				if (teamPopulation.Count < 2)
				{
					return false;
				}
			}
			return readyPlayers >= MinReadyNum();
		}

		public CharacterSlotData GetCharacterSlot(CharacterMetaData forChar)
		{
			return setCharacterSlots.GetSlotForChar(forChar);
		}

		/// <summary>
		/// Loops over the stored setups, so there must be no more of them than PlayerSlots. Each
		/// slot is set up with its index and the current mode's allowed states.
		/// </summary>
		public void SetPreviousSetups()
		{
			var playerSetups = sharedState.RetrievePlayerSetup();

			for (int i = 0; i < playerSetups.Length; i++)
			{
				PlayerSetup setup = playerSetups[i];
				var psc = PlayerSlots[i];
				var cm = playerCursors[i];
				var mode = sharedState.retrieveCharacterSelectMode();
				var validStates = ValidStatesForMode(mode);

				psc.Setup(i, mode, validStates, this.SlotChanged, this);
			}
		}

		/// <summary>
		/// Only human-held slots; CPU and empty slots are left out.
		/// </summary>
		public List<PlayerSlotContainer> GetPlayerSlotsWithPlayers()
        {
			List<PlayerSlotContainer> temp = new List<PlayerSlotContainer>();

			foreach(PlayerSlotContainer slot in PlayerSlots)
            {
				if (slot.state == PlayerSlotContainer.State.PlayerSlot)
				{
					temp.Add(slot);
				}
            }
			return temp;
		}

		/// <summary>
		/// Rules can only be opened in offline modes other than arcade and training.
		/// </summary>
		private bool CanOpenRules()
        {
			bool canOpenRules = false;
			CharacterSelectScreen.Mode mode = sharedState.retrieveCharacterSelectMode();

			if (CharacterSelectScreen.ModeIsOnline(mode) == false)
			{
				if (mode != CharacterSelectScreen.Mode.ArcadeBattle && mode != CharacterSelectScreen.Mode.Training)
				{
					canOpenRules = true;
				}
			}

			return canOpenRules;
        }

		/// <summary>
		/// Wraps forward, e.g. with 3 difficulties, 2 becomes 0; the decrease wraps 0 to 2.
		/// </summary>
		public void IncreaseArcadeDifficulty()
        {
			ArcadeDifficulty += 1;

			if (ArcadeDifficulty >= ArcadeDifficultySettings.difficulties.Length)
			{
				ArcadeDifficulty = 0;
			}

			UpdateArcadeDifficultyText();
		}

		public void DecreaseArcadeDifficulty()
        {
			ArcadeDifficulty -= 1;

			if (ArcadeDifficulty < 0)
			{
				ArcadeDifficulty = ArcadeDifficultySettings.difficulties.Length - 1;
			}

			UpdateArcadeDifficultyText();
		}

		private void UpdateArcadeDifficultyText()
        {
			arcadeDifficultyText.text = Localization.GetText(ArcadeDifficultySettings.difficulties[ArcadeDifficulty].locName);
		}

        /// <summary>
        /// difficulty must be a valid index into MedalTagSprites.
        /// </summary>
        public Sprite GetMedalTagSprite(int difficulty)
        {
            return ArcadeDifficultySettings.MedalTagSprites[difficulty];
        }

        /// <summary>
        /// Returns the last cursor holding the token, or null when none does.
        /// </summary>
        public CursorMovement GetCursorHoldingToken(PlayerToken playerToken)
        {
			CursorMovement returnCursor = null;

			foreach (CursorMovement cursor in this.playerCursors)
            {
				if (cursor.currentPlayerToken == playerToken)
                {
					returnCursor = cursor;
                }
            }

			return returnCursor;
		}

		/// <summary>
		/// Static, so it finds the scene's SetUpGame itself and does nothing if there is none. It
		/// shows players minus one tabs, leaving out the local player; 4-player rules show tabs 0
		/// to 2. The local user's rank and badge go to slot 0, and the other users fill tabs in
		/// infoList order. onlineOpponentSlotsList must hold enough tabs for both loops.
		/// </summary>
		public static void UpdateOnlineOpponentTabs(OnlineMatchInfo onlineMatchInfo)
        {
			SetUpGame setUpGame = FindObjectOfType<SetUpGame>();

			if (setUpGame != null)
            {
				foreach(OnlineOpponentTab tab in setUpGame.onlineOpponentSlotsList)
                {
					tab.gameObject.SetActive(false);

				}

				// Set Tabs Active with the right quantity
				for (int i = 0; i < onlineMatchInfo.currMatch.Rules.players - 1; i++)
                {
					setUpGame.onlineOpponentSlotsList[i].gameObject.SetActive(true);
				}

				setUpGame.CleanOnlineOpponentTabs();

				List<OnlineMatchInfoListItem> opponents = new List<OnlineMatchInfoListItem>();

				foreach (OnlineMatchInfoListItem item in onlineMatchInfo.infoList)
				{
					if (item != null && item.currUser != null)
					{
                        if (item.currUser.IsLocal)
                        {
							long rank = VersusPlayerSlot.GetPlayerRank(item);
							setUpGame.PlayerSlots[0].UpdateRanking(rank);
							setUpGame.PlayerSlots[0].UpdateBadge(item);
						}
                        else
                        {
							opponents.Add(item);
						}
					}
				}

				// Update Tabs
				for(int i = 0; i < opponents.Count; i++)
				{
					OnlineMatchInfoListItem item = opponents[i];
					setUpGame.onlineOpponentSlotsList[i].Setup(item);
				}
			}
		}

		/// <summary>
		/// Clears every tab, hidden ones included, before opponents are filled in.
		/// </summary>
		private void CleanOnlineOpponentTabs()
		{
			foreach (OnlineOpponentTab tabOpponent in this.onlineOpponentSlotsList)
			{
				tabOpponent.Clear();
			}
		}

    }
}
