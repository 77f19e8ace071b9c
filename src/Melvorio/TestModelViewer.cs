/*
 * Runs a model-viewer test screen. Start turns the game metadata into Character entries, repairs
 * bad entries and fills the character dropdown, and refreshDropdowns then fills the skin and
 * colour dropdowns for the selected character. StartTest writes one stage and two identical
 * players into both the runner setup and the static GameReplay.replayData, then starts the runner
 * with GameStart and GameEnd as callbacks. GameStart adds the game UI and hides the setup canvas.
 * GameEnd stops music, shows the end UI, shows the canvas again and, two seconds later, shows the
 * results. The characters array and selectedCharacter are shared state, and Start must fill them
 * before refreshDropdowns or StartTest run.
 */
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine;

namespace Melvorio
{
public class TestModelViewer : MonoBehaviour
{
    /// <summary>
    /// Dropdown data for one character: skins holds skin ids, and colors holds the number of colour
    /// choices for the skin at the same index.
    /// </summary>
    [Serializable]
    public class Character
    {
        public string id;
        public string[] skins;
        public int [] colors;
        public CharacterMetaData cmd;
    }
    public GameMetaData gmd;
    public GameRunner runner;
    public GameModeSetup modesetup;
    public GameUIObject[] spawnUI;
    public bool spawnTestUI;
    public GameUIObject[] testUI;
    public GameUIObject spawnGameEndUI;
    public StageMetaData stage;
	public GameModeSetup.ModeConfig modeConfigDefault;
    /// <summary>
    /// Built in Start and indexed by selectedCharacter, in the same order as the character
    /// dropdown's options.
    /// </summary>
    Character[] characters;
    public GameResultsRunner results;
	public TMP_Dropdown characterDropdown;
	public TMP_Dropdown skinDropdown;
	public TMP_Dropdown colorDropdown;
    int selectedCharacter;
	public Canvas setupCanvas;
    void Start()
    {
        // Forced defaults; StartTest later copies this config into both the replay data and
        // modesetup.
        modeConfigDefault.criticalKOs = false;
        modeConfigDefault.mode = GameModeSetup.Mode.ModelViewer;
        modeConfigDefault.friendlyFire = false;
        var characterMetas = gmd.characterMetas;
        var characterList = new List<Character>();
        foreach (var cmd in characterMetas) {
            if (cmd.id == "char_cb") continue;
            var character = new Character ();
            character.cmd = cmd;
            character.id = cmd.id;
            character.skins = new string[cmd.skins.Length];
            character.colors = new int[cmd.skins.Length];
            for (int i = 0; i < cmd.skins.Length; i++) {
                character.skins[i] = cmd.skins[i].id;
                // The colour count is the length of the skin's locNames array, so a skin with 4
                // locNames gives 4 colour options.
                character.colors[i] = cmd.skins[i].locNames.Length;
            }
            characterList.Add (character);
        }
        characters = characterList.ToArray ();
        // Bad data is replaced rather than dropped, so the indexes stay aligned with the dropdown.
        // For example, a character with no skins gets skins ["ERROR"]; its empty colors array then
        // mismatches and becomes new int[1] holding 0, which the loop below raises to 1, giving
        // one "Color 0" option.
        for (int i = 0; i < characters.Length; i++ ) {
            var character = characters[i];
            if (string.IsNullOrWhiteSpace (character.id)) {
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
            for (int j = 0; j < character.colors.Length; j++) {
                if (character.colors[j] <= 0) {
                    Debug.LogError("Tester needs colors to be at least 1 on character " + character.id + " index " + j);
                    character.colors[j] = 1;
                }
            }
        }
        // Options are added in characters order, so dropdown index i means characters[i].
        var options = new List<String>();
        for (int i = 0; i < characters.Length; i++) {
            options.Add (Localization.GetText (characters[i].id));
        }
        characterDropdown.ClearOptions ();
        characterDropdown.AddOptions(options);
        // Assumes at least one character survived the filter, since refreshDropdowns reads
        // characters[0].
        selectedCharacter = 0;
        refreshDropdowns ();
        modeConfigDefault.mode = GameModeSetup.Mode.ModelViewer;
        StartControllers.StartAll();
    }
    /// <summary>
    /// Rebuilds the skin options for the current character, then builds the colour options from
    /// colors, indexed by skinDropdown.value.
    /// </summary>
    void refreshDropdowns() {
        var currentCharacter = characters [selectedCharacter];
        var options = new List<String>();
        for (int j = 0; j < currentCharacter.skins.Length; j++) {
            options.Add (Localization.GetText (currentCharacter.skins[j]));
        }
        skinDropdown.ClearOptions ();
        skinDropdown.AddOptions (options);
        options = new List<String>();
        // The colours of the skin picked: colors holds each skin's colour count.
        for (int j = 0; j < currentCharacter.colors[skinDropdown.value]; j++) {
            // Labels are zero-based, and the chosen position becomes colorIndex in StartTest.
            options.Add ("Color " + j);
        }
        colorDropdown.ClearOptions ();
        colorDropdown.AddOptions (options);
    }
    /// <summary>
    /// index is the character dropdown position, which matches the order of characters.
    /// </summary>
    public void CharacterChanges(int index) {
        selectedCharacter = index;
        refreshDropdowns ();
    }
    public void StartTest() {
        // Both values are dropdown positions; skinIndex indexes the selected character's skins
        // array.
        var skinIndex = skinDropdown.value;
        var colorIndex = colorDropdown.value;
        var setup = runner.Setup;
        setup.SetStageCount(1);
        GameSetup.StageSetting stageSetup;
        // The stage is written only if slot 0 exists after SetStageCount(1); the replay stage
        // value is read, given the stage id and assigned back.
        if (setup.TryGetStage(0, out stageSetup)) {
            var s = GameReplay.replayData.stage;
            stageSetup.active = true;
            stageSetup.agentId = "stage_modelviewer";
            stageSetup.skinId = string.Empty;
            stageSetup.ReadSettings (stage);
            s.StageID = stage.id;
            GameReplay.replayData.stage = s;

            //add stage music
            if (GameMusicSystem.TryGetInstance(out GameMusicSystem gms)) {
                gms.StartMusic(stage.musicIdDefault);
            }
        }
        setup.SetPlayerCount(2);
        // Both players get the same character, skin and colour, each on its own team (0 and 1),
        // with no controller and cpu off.
        for (int i = 0; i < 2; i++) {
            GameSetup.PlayerSetting character;
            if (setup.TryGetPlayer(i, out character)) {
                GameReplay.replayData.onlineNames[i] = string.Empty; // This is because if you start a singleplayer game after starting an online game, the old online names will bleed through
                var replayPlayer = GameReplay.replayData.players [i];
                character.active = true;
                character.agentId = characters [selectedCharacter].id;
                character.skinId = characters [selectedCharacter].skins [skinIndex];
                character.colorIndex = colorIndex;
                character.controller = null;
                replayPlayer.team = (byte)i;
                character.onTeam = i;
                character.attackteam = i;
                character.defendteam = i;
                replayPlayer.active = true;
                replayPlayer.CharacterID = character.agentId;
                replayPlayer.SkinID = character.skinId;
                replayPlayer.color = (byte)character.colorIndex;
                replayPlayer.cpu = false;
                replayPlayer.cpulevel = 1;
                // The edited replayPlayer is stored back into the players array.
                GameReplay.replayData.players [i] = replayPlayer;
            }
        }
        // A fixed seed of 0 is given to both the replay data and the runner.
        var randomseed = 0;
        GameReplay.replayData.gameVersion = 2010;
        GameReplay.replayData.randomseed = randomseed;
        GameReplay.replayData.itemCfg = new GameModeSetup.ItemConfig();
        GameReplay.replayData.modeCfg = modeConfigDefault;
        GameReplay.replayData.online = false;
        GameReplay.replayData.ConfigInputChannels();
        runner.randomseed = randomseed;
        modesetup.modeCfg = modeConfigDefault;
        modesetup.SetupRunner(runner);
        // The runner later calls back into GameStart and GameEnd.
        runner.StartRun(GameStart, GameEnd, true);
    }
    void GameStart() {
        // spawnUI entries are always added; testUI entries are added only when spawnTestUI is set.
        for (int i = 0; i < spawnUI.Length; i++) {
            runner.AddUI (spawnUI [i]);
        }
        if (spawnTestUI) {
            for (int i = 0; i < testUI.Length; i++) {
                runner.AddUI (testUI [i]);
            }
        }
		// Hides the setup dropdowns while the game runs.
		setupCanvas.gameObject.SetActive(false);
    }
    void GameEnd() {
        if (GameMusicSystem.TryGetInstance(out GameMusicSystem gms)) {
            gms.StopMusic ();
        }
        // Removes the in-game UI so that only the end UI shows.
        runner.ClearUI ();
        runner.AddUI (spawnGameEndUI);
        StartCoroutine (EndGameRoutine ());
		setupCanvas.gameObject.SetActive(true);
    }
    System.Collections.IEnumerator EndGameRoutine() {
        // The end UI stays for two seconds before it is cleared and replaced by the results
        // display.
        yield return new WaitForSeconds (2);
        runner.ClearUI ();
        results.DisplayResults (new GameResults(runner, runner.ResultsCalcGame (), modesetup.modeCfg, false, false, false), runner, false);

    }
}
}
