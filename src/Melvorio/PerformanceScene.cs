/*
 * Drives a frame-rate benchmark scene. A controller-driven menu walks through settings, character
 * slots and a stage grid, then sets up an all-CPU match on the game runner and measures FPS while
 * it plays. Update routes input by currentState, and ChangePanel switches state and redraws the
 * matching panel. StartTest fills the runner's GameSetup and the global replay data, then starts
 * the run with GameStart and GameEnd as callbacks. GameStart moves to Playing, where Update
 * samples FPS after a warm-up, and results come either from the optional 60-second countdown or
 * from the game's own results display after GameEnd.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Linq;

namespace Melvorio {
	/// <summary>
	/// The menu code reaches options, selectors and stage buttons by child index, so the child
	/// order under each assigned object decides what each index means.
	/// </summary>
	public class PerformanceScene : MonoBehaviour {

		[Header("UI Elements Menu")]
		public GameObject SettingsPanel;
		public GameObject CharactersPanel;
		public GameObject StagesPanel;
		public GameObject LoadingPanel;
		public GameObject SettingsOptions;
		public GameObject AmountCharactersButtons;
		public GameObject CharacterSelectors;
		public GameObject StageButtons;
		public Button CPUActiveButton1;
		public Button CPUActiveButton2;
		public Button MinuteTestButton1;
		public Button MinuteTestButton2;
		public Button AAButton1;
		public Button AAButton2;
		public Button AAButton3;
		public Button AAButton4;
		public GameObject PauseFPSSelector;
		public GameObject TVResolutionSelector;
		public GameObject HandheldResolutionSelector;

		[Header("UI Elements Match")]
		public GameObject FPSMenu;
		public GameObject ResultsPanel;
		public Text FPSText;
		public Text FPSLowestText;
		public Text TimeLeftText;
		public Text ResultsText;

		[Header("Other")]
		public GameMetaData gmd;
		public GameRunner runner;
		public GameModeSetup modesetup;

		public GameUIObject[] spawnUI;
		public bool spawnTestUI;
		public GameUIObject[] testUI;
		public GameUIObject spawnGameEndUI;
		public StageMetaData stage;
		
		public GameModeSetup.ModeConfig modeConfigDefault;

		Character[] characters;
		public GameResultsRunner results;

		/// <summary>
		/// Frame rate at or below which the match is paused: 0 means off, otherwise a multiple of 5
		/// up to 55, cycled in Update.
		/// </summary>
		int pauseBelowFPS = 0;

		/// <summary>
		/// Index into CharactersID and CharactersNames for each of the four slots; all slots start
		/// at 19.
		/// </summary>
		int[] selectedCharacters = new int[4] { 19, 19, 19, 19 };
		/// <summary>
		/// Resolution choice from 1 to 6, mapped to a size in HighlightSettings; the default of 4
		/// gives 1920 x 1080.
		/// </summary>
		int selectedTVRes = 4;
		int selectedHandheldRes = 1;
		/// <summary>
		/// Anti-aliasing choice from 1 to 4, which HighlightSettings maps to 0, 2, 4 or 8 samples;
		/// the default of 1 turns it off.
		/// </summary>
		int selectedAA = 1;

		/// <summary>
		/// Number of active player slots, from 0 to 4; with 0 the character screen is skipped and
		/// StartTest sets a player count of 0.
		/// </summary>
		int amountOfCharacters = 4;

		/// <summary>
		/// Parallel arrays: one index gives both the id fragment that StartTest builds agent and
		/// skin ids from and the label shown in the selector, so both need the same order and
		/// count.
		/// </summary>
		string[] CharactersID = new string[] { "apple", "star", "diver", "kite", "clay", "athlete", "moon", "pizza", "reporter", "cheese", "mascot", "duo", "hero", "snake", "alien", "plasma", "rascal", "goth", "narrator", "chimera", "rival", "orb" };
		string[] CharactersNames = new string[] { "Spongebob", "Patrick", "Sandy", "Aang", "Toph", "Korra", "Leonardo", "Michelangelo", "April O'Neil", "Shredder", "Reptar", "Ren and Stimpy", "Toast Man", "Oblina", "Zim", "Danny Phantom", "Lincoln Loud", "Lucy Loud", "Nigel Thornberry", "CatDog", "Helga", "Garfield" };

		/// <summary>
		/// Highlighted settings row: 0 player count, 1 CPU toggle, 2 minute test, 3 anti-aliasing,
		/// 4 pause threshold, 5 TV resolution, 6 handheld resolution.
		/// </summary>
		int currentSetting = 0;
		int currentCharacterSelector = 0;

		bool cpuActived = true;
		bool minuteTest = true;
		int selectedStage;

		public enum StageNames {
			stage_apple_fields, stage_apple_ship, stage_apple_world,
			stage_kite_temple, stage_kite_earth, stage_kite_portals,
			stage_moon_roof, stage_moon_dome, stage_moon_sludge,
			stage_rascal_house, stage_rascal_cemetery, stage_snake_dump,
			stage_alien_ships, stage_chimera_croc,
			stage_duo_mad, stage_duo_kitchen,
			stage_mascot_blocks, stage_narrator_jungle,
			stage_plasma_zone, stage_rival_bus,
			stage_orb_dream
		}

		/// <summary>
		/// Set by ToggleFPS; while true, the Playing branch of Update does nothing, including FPS
		/// sampling, restart and reset.
		/// </summary>
		bool debugMenuActive;
		public Canvas setupCanvas;

		/// <summary>
		/// Picks which branch of Update handles input. ChangePanel sets it, GameStart sets Playing
		/// and Update sets Results.
		/// </summary>
		CurrentState currentState;
		enum CurrentState { Settings, SelectCharacters, SelectStage, Loading, Playing, Results }

		/// <summary>
		/// Opens on the settings panel with match overlays hidden, sets the default mode config and
		/// builds the character list from game metadata before starting controllers.
		/// </summary>
		private void Start() {

			ChangePanel(CurrentState.Settings);

			FPSMenu.SetActive(false);
			ResultsPanel.SetActive(false);

			List<StageNames> stageNames = Enum.GetValues(typeof(StageNames)).Cast<StageNames>().ToList();
			List<string> stages = new List<string>();
			foreach (StageNames names in stageNames) {
				stages.Add(names.ToString());
			}

			// The same config goes to the replay data and to modesetup in StartTest, so every run
			// is endless with friendly fire on.
			modeConfigDefault.criticalKOs = false;
			modeConfigDefault.mode = GameModeSetup.Mode.Endless;
			modeConfigDefault.friendlyFire = true;

			CharacterMetaData[] charMetas = gmd.characterMetas;
			List<Character> characterList = new List<Character>();
			for (int i = 0; i < charMetas.Length; ++i) {
				Character character = new Character();
				CharacterMetaData meta = charMetas[i];
				// Entries with this id are left out of the list.
				if (meta.id == "char_cb") {
					continue;
				}
				character.cmd = meta;
				character.id = meta.id;

				character.skins = new string[meta.skins.Length];
				character.colors = new int[meta.skins.Length];
				for (int s = 0; s < meta.skins.Length; ++s) {
					character.skins[s] = meta.skins[s].id;
					// A skin's color count is the number of localized names on that skin.
					character.colors[s] = meta.skins[s].locNames.Length;
				}

				characterList.Add(character);
			}
			characters = characterList.ToArray();

			// Check issues with characters before continuing.
			for (int i = 0; i < characters.Length; ++i) {
				Character character = characters[i];

				// Bad entries are logged and patched with placeholder values rather than removed.
				if (string.IsNullOrWhiteSpace(character.id)) {
					Debug.LogError("Tester needs character id to be a real string on index " + i);
					character.id = "ERROR";
				}
				if (character.skins.Length == 0) {
					Debug.LogError("Tester needs at least 1 skin for character " + character.id);
					character.skins = new string[1];
					character.skins[0] = "ERROR";
				}

				if (character.colors.Length != character.skins.Length) {
					Debug.LogError("Tester color/skin length mismatch for character " + character.id);
					character.colors = new int[character.skins.Length];
				}
				// Each color count is raised to at least 1; after a length mismatch the new array
				// is all zeros, so this loop turns every entry into 1.
				for (int j = 0; j < character.colors.Length; ++j) {
					if (character.colors[j] <= 0) {
						Debug.LogError("Tester needs colors to be at least 1 on character " + character.id + " index " + j);
						character.colors[j] = 1;
					}
				}
			}

			StartControllers.StartAll();
		}

		/// <summary>
		/// Runs one match on the named stage: switches to Loading, configures stage slot 0 and each
		/// player slot, mirrors all of it into GameReplay.replayData, then hands control to the
		/// runner.
		/// </summary>
		public void StartTest(string stageID) {
			ChangePanel(CurrentState.Loading);

			// Setup stage.
			GameSetup gameSetup = runner.Setup;
			{
				// Only one stage slot is used, and it is filled only if TryGetStage succeeds.
				gameSetup.SetStageCount(1);

				GameSetup.StageSetting stageSetting;
				if (gameSetup.TryGetStage(0, out stageSetting)) {

					// The replay stage record is read, given the stage id and stored back into the
					// replay data.
					ReplayData.StageSetup replayCur = GameReplay.replayData.stage;

					stageSetting.active = true;
					stageSetting.agentId = stageID;
					stageSetting.skinId = string.Empty;

					StageMetaData stageMeta = gmd.GetStageById(stageID);
					stageSetting.ReadSettings(stageMeta);

					replayCur.StageID = stageMeta.id;
					GameReplay.replayData.stage = replayCur;

					GameMusicSystem music;
					// Music starts only when a music system instance exists.
					if (GameMusicSystem.TryGetInstance(out music)) {
						music.StartMusic(stageMeta.musicIdDefault);
					}
					
				}
			}

			// Every player gets color index 0.
			int randomColor = 0;
			// Setup characters.
			gameSetup.SetPlayerCount(amountOfCharacters);
			for (int i = 0; i < amountOfCharacters; ++i) {
				GameSetup.PlayerSetting playerSetting;
				if (gameSetup.TryGetPlayer(i, out playerSetting)) {

					// Replay arrays are indexed by slot, so they need room for up to four players.
					GameReplay.replayData.onlineNames[i] = string.Empty;
					ReplayData.PlayerSetup replayCur = GameReplay.replayData.players[i];

					playerSetting.active = true;
					// Ids come from the slot's selection: the default index 19 gives
					// "char_chimera" and "skin_chimera_default".
					playerSetting.agentId = "char_" + CharactersID[selectedCharacters[i]];
					playerSetting.skinId = "skin_"+ CharactersID[selectedCharacters[i]] + "_default";
					playerSetting.colorIndex = randomColor;
					// This controller is replaced below by the one from
					// ComputerController.GetCPUCtrl.
					playerSetting.controller = new GameController();
					playerSetting.controller.type = GameController.ctrlType.CPU;

					// Each player gets its own team number for team, attack and defend, so every
					// player is on a separate team.
					replayCur.team = (byte)i;
					playerSetting.onTeam = i;
					playerSetting.attackteam = i;
					playerSetting.defendteam = i;

					{
						TestGame.PlayerSetup def = new TestGame.PlayerSetup();
						// When the CPU toggle is off, the CPU controllers are built with skill 0.
						if (cpuActived) {
							def.cpuskill = 9;
						} else {
							def.cpuskill = 0;
						}

						playerSetting.controller = ComputerController.GetCPUCtrl(i, def.cpuskill, default);
						
						replayCur.active = true;

						replayCur.CharacterID = playerSetting.agentId;
						replayCur.SkinID = playerSetting.skinId;
						replayCur.color = (byte)playerSetting.colorIndex;
						replayCur.cpu = true;
						replayCur.cpulevel = 9;
					}

					// The edited replay entry is stored back into the players array.
					GameReplay.replayData.players[i] = replayCur;
				}

			}

			// The runner and the replay data get the same seed of 0.
			int randomseed = 0;
			GameReplay.replayData.gameVersion = 2010;
			GameReplay.replayData.randomseed = randomseed;
			GameReplay.replayData.itemCfg = new GameModeSetup.ItemConfig();
			GameReplay.replayData.modeCfg = modeConfigDefault;
			GameReplay.replayData.online = false;
			// Called after the replay fields above are filled in.
			GameReplay.replayData.ConfigInputChannels();

			runner.randomseed = randomseed;

			modesetup.modeCfg = modeConfigDefault;
			// modeCfg is assigned before SetupRunner applies it to the runner.
			modesetup.SetupRunner(runner);

			// GameStart runs when the match begins and GameEnd when it finishes.
			runner.StartRun(GameStart, GameEnd, true);
		}


		/// <summary>
		/// Adds the match UI, plus the test UI when spawnTestUI is set, hides the setup menu and
		/// enters Playing, which starts the FPS warm-up in Update.
		/// </summary>
		void GameStart() {

			for (int i = 0; i < spawnUI.Length; ++i) { runner.AddUI(spawnUI[i]); }
			if (spawnTestUI) {
				for (int i = 0; i < testUI.Length;++i) {
					runner.AddUI(testUI[i]);
				}
			}

			setupCanvas.gameObject.SetActive(false);

			currentState = CurrentState.Playing;
		}

		/// <summary>
		/// Stops the music, swaps the match UI for the end-of-game UI and shows the setup canvas
		/// again, while a coroutine shows results later.
		/// </summary>
		void GameEnd() {

			GameMusicSystem music;
			if (GameMusicSystem.TryGetInstance(out music)) {
				music.StopMusic();
			}

			runner.ClearUI();
			runner.AddUI(spawnGameEndUI);

			StartCoroutine(EndGameRoutine());

			setupCanvas.gameObject.SetActive(true);
		}

		/// <summary>
		/// Waits two seconds of scaled game time so the end UI can show, then clears it and
		/// displays the runner's computed results.
		/// </summary>
		IEnumerator EndGameRoutine() {
			yield return new WaitForSeconds(2.0f);
			runner.ClearUI();
			results.DisplayResults(new GameResults(runner, runner.ResultsCalcGame(), modesetup.modeCfg), runner, false);
		}


		/// <summary>
		/// Stage buttons are the children of StageButtons in order, so a stage index is a child
		/// index.
		/// </summary>
		Button GetStageButton(int Number) {
			return StageButtons.transform.GetChild(Number).GetComponent<Button>();
		}

		/// <summary>
		/// Records the new state, hides the three menu panels and shows and refreshes only the one
		/// for that state; Loading also preloads battle items.
		/// </summary>
		void ChangePanel(CurrentState newState) {
			currentState = newState;

			SettingsPanel.SetActive(false);
			CharactersPanel.SetActive(false);
			StagesPanel.SetActive(false);

			if (currentState == CurrentState.Settings) { SettingsPanel.SetActive(true); HighlightSettingSelector(); HighlightSettings(); }
			else if (currentState == CurrentState.SelectCharacters) {
				CharactersPanel.SetActive(true);

				// Four selectors are assumed; slots at or above amountOfCharacters are hidden.
				for (int i = 0; i < 4; i++) {
					GameObject selectorGO = CharacterSelectors.transform.GetChild(i).gameObject;
					if (amountOfCharacters > i) {
						selectorGO.SetActive(true);
					} else {
						selectorGO.SetActive(false);
					}
				}

				// Refreshes every selector label from 3 down to 0, so the cursor ends on the first
				// slot.
				currentCharacterSelector = 3; UpdateCharacterSelector();
				currentCharacterSelector = 2; UpdateCharacterSelector();
				currentCharacterSelector = 1; UpdateCharacterSelector();
				currentCharacterSelector = 0; UpdateCharacterSelector();

				HighlightCharacterSelector();
			}
			else if (currentState == CurrentState.SelectStage) { StagesPanel.SetActive(true); HighlightStageButton(); }
			else if (currentState == CurrentState.Loading) { GameVOSystem.Instance.PreloadBattleItems(); }
		}

		/// <summary>
		/// The first child of each settings row is its highlight marker; all are hidden, then the
		/// current row's is shown.
		/// </summary>
		void HighlightSettingSelector() {
			for (int i = 0; i < SettingsOptions.transform.childCount; ++i) {
				SettingsOptions.transform.GetChild(i).gameObject.transform.GetChild(0).gameObject.SetActive(false);
			}
			SettingsOptions.transform.GetChild(currentSetting).gameObject.transform.GetChild(0).gameObject.SetActive(true);
		}

		/// <summary>
		/// Recolors every settings control to match the stored values and applies anti-aliasing and
		/// screen resolution right away, so each change takes effect as it is made.
		/// </summary>
		void HighlightSettings() {
			for (int i = 0; i < AmountCharactersButtons.transform.childCount; ++i) { AmountCharactersButtons.transform.GetChild(i).GetComponent<Image>().color = Color.white; }
			// The button index equals the player count, so a count of 0 highlights the first
			// child.
			AmountCharactersButtons.transform.GetChild(amountOfCharacters).GetComponent<Image>().color = Color.cyan;

			CPUActiveButton1.image.color = Color.white;
			CPUActiveButton2.image.color = Color.white;
			MinuteTestButton1.image.color = Color.white;
			MinuteTestButton2.image.color = Color.white;
			AAButton1.image.color = Color.white;
			AAButton2.image.color = Color.white;
			AAButton3.image.color = Color.white;
			AAButton4.image.color = Color.white;

			if (cpuActived) { CPUActiveButton1.image.color = Color.cyan; } else { CPUActiveButton2.image.color = Color.cyan; }
			if (minuteTest) { MinuteTestButton1.image.color = Color.cyan; } else { MinuteTestButton2.image.color = Color.cyan; }

			if (selectedAA == 1) { AAButton1.image.color = Color.cyan; QualitySettings.antiAliasing = 0; }
			else if (selectedAA == 2) { AAButton2.image.color = Color.cyan; QualitySettings.antiAliasing = 2; }
			else if (selectedAA == 3) { AAButton3.image.color = Color.cyan; QualitySettings.antiAliasing = 4; }
			else if (selectedAA == 4) { AAButton4.image.color = Color.cyan; QualitySettings.antiAliasing = 8; }

			// A threshold of 0 is shown as "Off".
			if (pauseBelowFPS == 0) { ChangeSelectorText(PauseFPSSelector, "Off"); } else { ChangeSelectorText(PauseFPSSelector, pauseBelowFPS.ToString()); }

			// Resolutions are set in full screen; a value outside 1 to 6 changes nothing.
			if (selectedTVRes == 1) { ChangeSelectorText(TVResolutionSelector, "1280 x 720"); Screen.SetResolution(1280, 720, true); }
			else if (selectedTVRes == 2) { ChangeSelectorText(TVResolutionSelector, "1366 x 768"); Screen.SetResolution(1366, 768, true); }
			else if (selectedTVRes == 3) { ChangeSelectorText(TVResolutionSelector, "1600 x 900"); Screen.SetResolution(1600, 900, true); }
			else if (selectedTVRes == 4) { ChangeSelectorText(TVResolutionSelector, "1920 x 1080"); Screen.SetResolution(1920, 1080, true); }
			else if (selectedTVRes == 5) { ChangeSelectorText(TVResolutionSelector, "2560 x 1440"); Screen.SetResolution(2560, 1440, true); }
			else if (selectedTVRes == 6) { ChangeSelectorText(TVResolutionSelector, "3840 x 2160"); Screen.SetResolution(3840, 2160, true); }

			ChangeSelectorText(HandheldResolutionSelector, "Only Switch support");
		}

		/// <summary>
		/// Label path: the selector's first child, then that child's first child, which holds the
		/// Text.
		/// </summary>
		void ChangeSelectorText(GameObject gameObject, string newText) {
			gameObject.transform.GetChild(0).GetComponent<Image>().transform.GetChild(0).GetComponent<Text>().text = newText;
		}

		/// <summary>
		/// Colors every selector's first child white, then marks the current slot cyan.
		/// </summary>
		void HighlightCharacterSelector() {

			for (int i = 0; i < CharacterSelectors.transform.childCount; ++i) {
				CharacterSelectors.transform.GetChild(i).gameObject.transform.GetChild(0).GetComponent<Image>().color = Color.white;
			}

			CharacterSelectors.transform.GetChild(currentCharacterSelector).gameObject.transform.GetChild(0).GetComponent<Image>().color = Color.cyan;

		}

		/// <summary>
		/// Shows the name of the current slot's chosen character on that slot's label.
		/// </summary>
		void UpdateCharacterSelector() {
			CharacterSelectors.transform.GetChild(currentCharacterSelector).gameObject.transform.GetChild(0).GetComponent<Image>().transform.GetChild(0).GetComponent<Text>().text = CharactersNames[selectedCharacters[currentCharacterSelector]];
		}

		/// <summary>
		/// Like the settings rows, each stage button's first child is its highlight marker.
		/// </summary>
		void HighlightStageButton() {
			for (int i = 0; i < StageButtons.transform.childCount; ++i) { StageButtons.transform.GetChild(i).gameObject.transform.GetChild(0).gameObject.SetActive(false); }
			StageButtons.transform.GetChild(selectedStage).gameObject.transform.GetChild(0).gameObject.SetActive(true);
		}

		GameInput setupinput = new GameInput();

		/// <summary>
		/// Reads menu input once a frame and handles it by state; Playing also does the FPS
		/// measuring, which runs every frame and not only on input.
		/// </summary>
		void Update() {

			Controllers.PollMenuWithEverything(ref setupinput);
			BufferHelp.SlicedBuffer buffer = setupinput.GetBuffer();

			if (currentState == CurrentState.Settings) {

				// Right and left wrap every setting. The player count runs 0 to 4, anti-aliasing 1
				// to 4, and resolutions 1 to 6 or 1 to 4.
				if (Controllers.MenuRight(buffer)) {

					if (currentSetting == 0) { amountOfCharacters++; if (amountOfCharacters > 4) { amountOfCharacters = 0; } }
					else if (currentSetting == 1) { cpuActived = !cpuActived; }
					else if (currentSetting == 2) { minuteTest = !minuteTest; }
					else if (currentSetting == 3) { selectedAA++; if (selectedAA > 4) { selectedAA = 1; } }
					else if (currentSetting == 4) { pauseBelowFPS -= 5; if (pauseBelowFPS < 0) { pauseBelowFPS = 55; } }
					else if (currentSetting == 5) {
						int maximumRenderscales = 6;
						selectedTVRes++; if (selectedTVRes > maximumRenderscales) { selectedTVRes = 1; }
					}
					else if (currentSetting == 6) { selectedHandheldRes++; if (selectedHandheldRes > 4) { selectedHandheldRes = 1; } }

					// Each change goes straight back through HighlightSettings, so the screen
					// updates at once.
					HighlightSettings();
				}

				// The pause threshold moves the other way here: left adds 5 and 55 + 5 wraps to 0,
				// while right subtracts 5 and 0 - 5 wraps to 55.
				if (Controllers.MenuLeft(buffer)) {

					if (currentSetting == 0) { amountOfCharacters--; if (amountOfCharacters < 0) { amountOfCharacters = 4; } }
					else if (currentSetting == 1) { cpuActived = !cpuActived; }
					else if (currentSetting == 2) { minuteTest = !minuteTest; }
					else if (currentSetting == 3) { selectedAA--; if (selectedAA < 1) { selectedAA = 4; } }
					else if (currentSetting == 4) { pauseBelowFPS += 5; if (pauseBelowFPS > 55) { pauseBelowFPS = 0; } }
					else if (currentSetting == 5) {
						int maximumRenderscales = 6;
						selectedTVRes--; if (selectedTVRes < 1) { selectedTVRes = maximumRenderscales; }
					}
					else if (currentSetting == 6) { selectedHandheldRes--; if (selectedHandheldRes < 1) { selectedHandheldRes = 4; } }

					HighlightSettings();
				}

				if (Controllers.MenuDown(buffer)) {
					currentSetting++;
					// Row count comes from the children of SettingsOptions.
					if (currentSetting >= SettingsOptions.transform.childCount) { currentSetting = 0; }
					HighlightSettingSelector();
				}

				if (Controllers.MenuUp(buffer)) {
					currentSetting--;
					if (currentSetting < 0) { currentSetting = SettingsOptions.transform.childCount - 1; }
					HighlightSettingSelector();
				}

				if (Controllers.MenuStart(buffer) || Controllers.MenuYes(buffer)) {
					// With 0 players there is nothing to pick, so the stage screen comes next.
					if (amountOfCharacters == 0) {
						ChangePanel(CurrentState.SelectStage);
					} else {
						ChangePanel(CurrentState.SelectCharacters);
					}
				}

			} else if (currentState == CurrentState.SelectCharacters) {

				if (Controllers.MenuRight(buffer)) {
					selectedCharacters[currentCharacterSelector]++;
					// Wraps over all 22 entries in CharactersID.
					if (selectedCharacters[currentCharacterSelector] >= CharactersID.Length) { selectedCharacters[currentCharacterSelector] = 0; }
					UpdateCharacterSelector();
				}

				if (Controllers.MenuLeft(buffer)) {
					selectedCharacters[currentCharacterSelector]--;
					if (selectedCharacters[currentCharacterSelector] < 0) { selectedCharacters[currentCharacterSelector] = CharactersID.Length - 1; }
					UpdateCharacterSelector();
				}

				if (Controllers.MenuDown(buffer)) {
					currentCharacterSelector++;
					// Up and down move only among active slots, from 0 to amountOfCharacters - 1.
					if (currentCharacterSelector >= amountOfCharacters) { currentCharacterSelector = 0; }
					HighlightCharacterSelector();
				}

				if (Controllers.MenuUp(buffer)) {
					currentCharacterSelector--;
					if (currentCharacterSelector < 0) { currentCharacterSelector = amountOfCharacters - 1; }
					HighlightCharacterSelector();
				}

				if (Controllers.MenuNo(buffer)) { ChangePanel(CurrentState.Settings); }

				if (Controllers.MenuStart(buffer) || Controllers.MenuYes(buffer)) { ChangePanel(CurrentState.SelectStage); }

			} else if (currentState == CurrentState.SelectStage) {

				if (Controllers.MenuRight(buffer)) {
					// The old button's image goes back to white before the cursor moves.
					GetStageButton(selectedStage).image.color = Color.white;
					selectedStage++;
					if(selectedStage >= StageButtons.transform.childCount) { selectedStage = 0; }
					HighlightStageButton();
				}

				if (Controllers.MenuLeft(buffer)) {
					GetStageButton(selectedStage).image.color = Color.white;
					selectedStage--;
					if (selectedStage < 0) { selectedStage = StageButtons.transform.childCount - 1; }
					HighlightStageButton();
				}

				if (Controllers.MenuDown(buffer)) {
					GetStageButton(selectedStage).image.color = Color.white;
					// Stages form rows of 7. With 20 buttons, down from index 15 gives 22, which
					// is past 19, so it goes back to 15 and the cursor stays put.
					selectedStage += 7;
					if (selectedStage > StageButtons.transform.childCount - 1) { selectedStage -= 7; }
					HighlightStageButton();
				}

				if (Controllers.MenuUp(buffer)) {
					GetStageButton(selectedStage).image.color = Color.white;
					selectedStage -= 7;
					// Up from the top row goes below 0 and is undone the same way.
					if (selectedStage < 0) { selectedStage += 7; }
					HighlightStageButton();
				}

				// Back returns to whichever screen led here.
				if (Controllers.MenuNo(buffer)) { if (amountOfCharacters == 0) { ChangePanel(CurrentState.Settings); } else { ChangePanel(CurrentState.SelectCharacters); } }

				if (Controllers.MenuStart(buffer) || Controllers.MenuYes(buffer)) {
					// Runs the selected button's own onClick listeners, so the match starts from
					// whatever is wired to that button.
					GetStageButton(selectedStage).onClick.Invoke();
				}
			} else if (currentState == CurrentState.Playing) {

				if (!debugMenuActive) {

					if (!fpsTestStarted) {
						// The first 7 seconds of scaled time after the match starts are not
						// measured.
						initialTimer += 1f * Time.deltaTime;

						if (initialTimer > 7f) {
							fpsTestStarted = true;
							FPSMenu.SetActive(true);
							if (!minuteTest) {
								TimeLeftText.text = "";
							}
						}
					}

					if (fpsTestStarted) {
						// Moving average of frame time: with an average of 0.016 and a 0.026
						// frame, it becomes 0.017, about 58.8 FPS. It starts at 0, so it needs
						// several frames to settle.
						deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;
						float fps = 1.0f / deltaTime;

						fpsTimer += 1f * Time.deltaTime;
						// Every half second the smoothed FPS is shown and stored, and these
						// samples are what ShowResults averages.
						if (fpsTimer > 0.5f) {
							fpsTimer = 0f;

							FPSText.text = "FPS: " + fps.ToString("0.00");
							fpsValues.Add(fps);
						}

						// The lowest value is checked every frame against the smoothed FPS, not
						// only at the half-second samples.
						if (fps < lowestFPS) {
							FPSLowestText.text = "Lowest FPS: " + fps.ToString("0.00");
							lowestFPS = fps;
						}

						if (minuteTest) {
							// The cast cuts off the fraction, so 0.9 seconds left shows as "0s".
							secondsCounter -= 1f * Time.deltaTime;
							TimeLeftText.text = "Time left: " + ((int)secondsCounter) + "s";

							// End session.
							if (secondsCounter <= 0f) {
								
								// Leaving Playing stops the measuring from the next frame on.
								currentState = CurrentState.Results;
								ShowResults();
							}
						}

						if (pauseBelowFPS != 0) {
							// Pauses the runner whenever the smoothed FPS falls to the threshold
							// or below.
							if (fps <= pauseBelowFPS) {
								FPSText.text = "FPS: " + fps.ToString("0.00");
								runner.ExternalPause(true);
							}
						}
					}

					// Restart.
					if (Controllers.MenuYes(buffer)) {
						ReloadScene();
					}

					// Clears the samples, the lowest value and the countdown, but keeps measuring
					// because fpsTestStarted stays true.
					if (Controllers.MenuNo(buffer)) {
						fpsValues.Clear();
						lowestFPS = 999f;
						FPSLowestText.text = "Lowest FPS: ";
						secondsCounter = 60f;
					}
				}
			} else if (currentState == CurrentState.Results) {
				if (Controllers.MenuYes(buffer)) {
					ReloadScene();
				}
			}
		}

		/// <summary>
		/// Measurement state: the samples, the lowest smoothed FPS and the countdown in seconds;
		/// MenuNo resets all three.
		/// </summary>
		List<float> fpsValues = new List<float>();
		float lowestFPS = 999f;
		float secondsCounter = 60f;

		/// <summary>
		/// Shows the mean of the half-second samples and the lowest smoothed FPS seen.
		/// </summary>
		void ShowResults() {

			float total = 0f;
			foreach (float item in fpsValues) {
				total += item;
			}
			float average = total / fpsValues.Count;

			ResultsText.text = "Average FPS: " + average.ToString("0.00") + " FPS" + "\nLowest: " + lowestFPS.ToString("0.00") + " FPS";

			ResultsPanel.SetActive(true);
		}

		/// <summary>
		/// Clears the runner before reloading the active scene by its build index.
		/// </summary>
		public void ReloadScene() {
			runner.ClearRunner();
			SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
		}

		/// <summary>
		/// Shows or hides the FPS overlay; hiding it also sets debugMenuActive, which stops the
		/// Playing input and measuring.
		/// </summary>
		public void ToggleFPS(bool value) {
			FPSMenu.SetActive(value);
			debugMenuActive = !value;
		}


		/// <summary>
		/// Smoothed frame time, the half-second sampling timer, the warm-up timer and whether the
		/// warm-up has ended.
		/// </summary>
		float deltaTime;
		float fpsTimer;
		float initialTimer;
		bool fpsTestStarted;



		/// <summary>
		/// One playable character built in Start: its id, its skin ids, a color count for each
		/// skin, and the metadata it came from.
		/// </summary>
		public class Character {
			public string id;
			public string[] skins;
			public int[] colors;

			public CharacterMetaData cmd;
		}
	}
}
