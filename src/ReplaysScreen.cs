/*
 * Lists saved replays as buttons and plays a chosen one through a GameRunner. Opening the screen
 * rebuilds the list, and so does each deletion through DeleteReplayPopup. The rebuild destroys the
 * old buttons, rereads names and headers from ReplayFiles and makes one ReplayButton per replay.
 * Pressing a button hides the menu, shows a versus loading screen and waits. It then loads the
 * replay and copies its stage, players, teams, seed and mode settings into the runner's setup,
 * using four ReplayControllers, and starts the run. When the run ends, the menu preload is
 * reloaded and the menu comes back.
 */
using Melvorio;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ReplaysScreen : MenuUpdatable {

    #region Variables and Initialization
    public GameMetaData GameMetaData;
    #region Serialized
    [SerializeField] private Transform replayButtonsParent;
    [SerializeField] private ReplayButton replayButtonPrefab;
    [SerializeField] private GameObject menuUI;
    [SerializeField] private GameObject replayIngameMenu;
    [SerializeField] private MenuScreen menuScreen;
    [SerializeField] private MenuInputFlow menuInputFlow;
    [SerializeField] private LoadScreen loadScreenPrefab;
    [SerializeField] private Transform loadScreenParent;
    [SerializeField] private MenuActionFunc onPressedDelete;
    [SerializeField] private GameRunner replayRunner;
    [SerializeField] private MusicChanger musicChanger;
    [SerializeField] private GameObject replaysGO;
    [SerializeField] private GameObject noReplaysGO;
    #endregion
    #region Hidden
    /// <summary>
    /// Both lists are filled together by ReplayFiles.GetReplayList; a ReplayButton's ReplayIndex
    /// addresses both at once.
    /// </summary>
    [HideInInspector] public List<string> ReplayNames = new();
    [HideInInspector] public List<ReplayData.ReplaySaveHeader> ReplayHeaders = new();
    #endregion

    private MenuSharedState menuSharedState;
    private int replayCount = 0;
    private GameInput setupinput = new GameInput();
    private LoadScreen loadScreen;
    private MenuSystem menuSystem;
    /// <summary>
    /// One controller per player slot, indexed 0 to 3 by PlayReplay's player loop.
    /// </summary>
    private List<ReplayController> controllers = new List<ReplayController>();
    private List<ReplayButton> replayButtonsList = new List<ReplayButton>();

    enum ReplayListModes {All, Stock, Timed, Sports}

    /// <summary>
    /// F12 flips the in-game replay menu on and off while this component updates.
    /// </summary>
    private void Update() {
        if(Input.GetKeyDown(KeyCode.F12)) {
            replayIngameMenu.SetActive(!replayIngameMenu.activeSelf);
        }
    }

    public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
        // Starts in the empty-list view; SetupReplaysScreen switches views once it knows the
        // button count.
        replaysGO.SetActive(false);
        noReplaysGO.SetActive(true);

        menuSystem = sys;
        menuSharedState = sharedState;
        onPressedDelete.Func = _ => OnPressedDelete();
        SetupReplaysScreen();
    }

    /// <summary>
    /// Also called by DeleteReplayPopup after a delete. The order matters: old buttons go first so
    /// none are duplicated. Names and headers must be read before CreateButtons, since each
    /// ReplayButton reads them by its index.
    /// </summary>
    public void SetupReplaysScreen() {
        DeleteReplayButtons();
        InitializeReplaySettings();
        CreateButtons();
        UpdateReplayButtons();

        if(replayButtonsList.Count > 0) {
            replaysGO.SetActive(true);
            noReplaysGO.SetActive(false);
        } else {
            replaysGO.SetActive(false);
            noReplaysGO.SetActive(true);
        }
    }

    private void DeleteReplayButtons() {
        foreach(ReplayButton replayButton in replayButtonsList) {
            Destroy(replayButton.gameObject);
        }
        replayButtonsList.Clear();
    }

    private void OnPressedDelete() {
        // Only a focused item carrying a ReplayButton opens the popup, which then receives that
        // button and this screen through Initialize.
        MenuUpdatable current = menuInputFlow.GetCurrent();
        if(current != null) {
            ReplayButton currentReplayButton = current.GetComponent<ReplayButton>();
            if(currentReplayButton != null) {
                menuSystem.PopupAndFetch<DeleteReplayPopup>("deletereplaypopup")
                    .Then(deleteReplayPopup => deleteReplayPopup.Initialize(currentReplayButton, this));
            }
        }
    }

    private void UpdateReplayButtons() {
        UpdateCurrentReplayButtons(ReplayListModes.All);
    }
    #endregion

    #region Setup
    private void InitializeReplaySettings() {
        InitializeReplayControllers();
        // Both lists are emptied before GetReplayList so the new indices start at 0 and match
        // replayCount.
        ReplayNames.Clear();
        ReplayHeaders.Clear();
        setupinput.ClearFrames();
        replayCount = ReplayFiles.GetReplayList(ReplayNames, ReplayHeaders);
    }

    private void InitializeReplayControllers() {
        controllers.Clear();
        for(int i = 0; i < 4; i++) {
            controllers.Add(new ReplayController());
            // Every slot gets a fresh controller of Replay type each time the list is rebuilt.
            controllers[i].type = GameController.ctrlType.Replay;
        }
        StartControllers.StartAll();
    }

    private void CreateButtons() {
        for(int i = 0; i < replayCount; i++) {
            CreateReplayButton(i);
        }
        // Sorts the list by date, oldest first. ReplayIndex is untouched, so each button still
        // points at its own file.
        replayButtonsList.Sort((ReplayButton a, ReplayButton b) => DateTime.Compare(a.DateTime, b.DateTime));
    }

    private void CreateReplayButton(int replayIndex) {
        ReplayButton replayButton = Instantiate(replayButtonPrefab, replayButtonsParent, false);
        replayButton.transform.localPosition = Vector3.zero;
        replayButton.Initialize(replayIndex, this);
        replayButtonsList.Add(replayButton);
    }
    #endregion

    /// <summary>
    /// The loading screen stays up until GameStart destroys it, or until PlayReplay gives up on a
    /// missing stage, character or skin.
    /// </summary>
    public void OnPressedReplayButton(ReplayButton replayButton) {
        ToggleReplaysMenu(false);
        ShowLoadingScreen(replayButton);
        StartCoroutine(PlayReplayExt(replayButton, 1f));
    }

    private IEnumerator PlayReplayExt(ReplayButton replayButton, float seconds) {
        // The first wait uses unscaled time and the second scaled time, so only the versus wait
        // follows Time.timeScale.
        yield return new WaitForSecondsRealtime(seconds);
        yield return new WaitForSeconds(GameVOSystem.Instance.VersusScreenWaitTime);
        PlayReplay(replayButton);
    }

    private void ShowLoadingScreen(ReplayButton replayButton) {
        loadScreen = Instantiate(loadScreenPrefab, loadScreenParent, false);
        loadScreen.transform.localPosition = Vector3.zero;
        // Set on the static field before SetupVersusScreenLayout is called; only active players
        // from the button's setups appear.
        LoadScreen.players = GetPlayerDataListForLoadingScreen(replayButton);
        loadScreen.SetupVersusScreenLayout(false);
        MenuScreen loadScreenMenuScreen = loadScreen.GetComponent<MenuScreen>();
        loadScreenMenuScreen.MenuOpen(menuSystem, menuSharedState);
        loadScreenMenuScreen.StartAnimation();
    }

    private void HideLoadingScreen() {
        Destroy(loadScreen.gameObject);
    }

    /// <summary>
    /// Builds loading-screen data for active players only, packed in order: if slots 0 and 2 are
    /// active, the array has length 2, holding slot 0 then slot 2.
    /// </summary>
    private GameSetup.PlayerData[] GetPlayerDataListForLoadingScreen(ReplayButton replayButton) {
        List<ReplayData.PlayerSetup> activePlayerSetups = GetActivePlayerSetups(replayButton);
        GameSetup.PlayerData[] playerDataList = new GameSetup.PlayerData[activePlayerSetups.Count];
        for(int i = 0; i < activePlayerSetups.Count; i++) {
            ReplayData.PlayerSetup playerSetup = activePlayerSetups[i];
            CharacterMetaData characterMetaData = GameMetaData.GetCharacterById(playerSetup.CharacterID);
            GameSetup.PlayerData playerData = new(null, characterMetaData, playerSetup.SkinID, playerSetup.color, playerSetup.team, null);
            playerDataList[i] = playerData;
        }
        return playerDataList;
    }

    private List<ReplayData.PlayerSetup> GetActivePlayerSetups(ReplayButton replayButton) {
        List<ReplayData.PlayerSetup> result = new List<ReplayData.PlayerSetup>();
        foreach(ReplayData.PlayerSetup playerSetup in replayButton.PlayerSetupsList) {
            if(playerSetup.active) result.Add(playerSetup);
        }
        return result;
    }

    private void OrderReplayButtons() {
        for(int i = 0; i < replayButtonsList.Count; i++) {
            ReplayButton olderReplayButton = replayButtonsList[i];
            for(int j = 1; j < replayButtonsList.Count; j++) {
                ReplayButton currentButton = replayButtonsList[i];
                if(currentButton.DateTime.CompareTo(olderReplayButton.DateTime) < 0) {
                    olderReplayButton = currentButton;
                }
            }
            olderReplayButton.transform.SetAsFirstSibling();
        }
    }

    /// <summary>
    /// All shows every button. The other modes keep only buttons whose Mode matches, and any other
    /// value hides them all. UpdateReplayButtons only ever passes All.
    /// </summary>
    private void UpdateCurrentReplayButtons(ReplayListModes replayListMode) {
        foreach(ReplayButton replayButton in replayButtonsList) {
            bool activate = false;
            switch(replayListMode) {
                case ReplayListModes.All:
                    activate = true;
                    break;
                case ReplayListModes.Stock:
                    if(replayButton.Mode == GameModeSetup.Mode.Stock) activate = true;
                    break;
                case ReplayListModes.Timed:
                    if(replayButton.Mode == GameModeSetup.Mode.Timed) activate = true;
                    break;
                case ReplayListModes.Sports:
                    if(replayButton.Mode == GameModeSetup.Mode.Sports) activate = true;
                    break;
                default:
                    break;
            }
            replayButton.gameObject.SetActive(activate);
        }

        OrderReplayButtons();
    }

    private void PlayReplay(ReplayButton replayButton) {

        Controllers.PollMenuWithEverything(ref setupinput);
        setupinput.GetBuffer();
        // Loads the replay at the button's ReplayIndex into the shared GameReplay.replayData. The
        // rest of this method reads its stage, players, seed and mode settings from there.
        ReplayFiles.LoadReplay(replayButton.ReplayIndex, GameReplay.replayData);
        GameSetup start = replayRunner.Setup;
        GameModeSetup.ModeConfig mc = GameReplay.replayData.modeCfg;
        GameModeSetup.ItemConfig ic = GameReplay.replayData.itemCfg;

        // The run uses exactly one stage slot, and its id is looked up in GameMetaData.stageMetas
        // by plain string equality.
        start.SetStageCount(1);
        if(start.TryGetStage(0, out GameSetup.StageSetting st)) {
            StageMetaData match = null;
            string agentid = GameReplay.replayData.stage.StageID;

            for(int m = 0; m < GameMetaData.stageMetas.Length; m++)
                if(GameMetaData.stageMetas[m].id == agentid) {
                    match = GameMetaData.stageMetas[m];
                    break;
                }

            // An unknown stage id ends setup with no run started, hiding the load screen and
            // showing the menu again.
            if(match == null) {
                HideLoadingScreen();
                ToggleReplaysMenu(true);
                return;
            }

            st.active = true;
            st.agentId = match.id;
            st.skinId = string.Empty;
            st.ReadSettings(match);
            // If the stage has finished loading, its default music starts now; otherwise the id is
            // stored in the music system's stageMusic.
            if(GameMusicSystem.TryGetInstance(out GameMusicSystem system)) {
                if(system.stageLoadFinished) {
                    system.StartMusic(match.musicIdDefault);
                } else {
                    system.stageMusic = match.musicIdDefault;
                }
            }
        }

        // All four player slots are configured; an inactive slot only has active set to false.
        start.SetPlayerCount(4);
        for(int i = 0; i < 4; i++) {
            if(start.TryGetPlayer(i, out GameSetup.PlayerSetting pl)) {
                ReplayData.PlayerSetup playerSetup = GameReplay.replayData.players[i];
                pl.active = playerSetup.active;
                // A missing character or skin id ends setup with no run started, hiding the load
                // screen and showing the menu again.
                if(playerSetup.active) {

                    string characterId = playerSetup.CharacterID;
                    string skinId = playerSetup.SkinID;
                    CharacterMetaData match = null;
                    CharacterMetaData.CharacterSkinMetaData skin = null;
                    for(int m = 0; m < GameMetaData.characterMetas.Length; m++) {
                        if(GameMetaData.characterMetas[m].id == characterId) {
                            match = GameMetaData.characterMetas[m];
                            for(int k = 0; k < match.skins.Length; k++) {
                                if(match.skins[k].id == skinId) {
                                    skin = match.skins[k];
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    if(match == null || skin == null) {
                        HideLoadingScreen();
                        ToggleReplaysMenu(true);
                        return;
                    }

                    pl.agentId = characterId;
                    pl.skinId = skinId;
                    pl.colorIndex = playerSetup.color;
                    // Each active slot is driven by its own ReplayController, prepared with the
                    // slot index.
                    controllers[i].Prepare(i);
                    pl.controller = controllers[i];
                    // Take a player in slot 2 on team 1. With teams on and no friendly fire,
                    // onTeam, attackteam and defendteam are all 1. With friendly fire, onTeam is 1
                    // but attack and defend team are 2. With teams off, all three are 2.
                    if(mc.teams) {
                        pl.onTeam = playerSetup.team;
                        if(mc.friendlyFire) {
                            pl.attackteam = i;
                            pl.defendteam = i;
                        } else {
                            pl.attackteam = playerSetup.team;
                            pl.defendteam = playerSetup.team;
                        }
                    } else {
                        pl.onTeam = i;
                        pl.attackteam = i;
                        pl.defendteam = i;
                    }
                }
            }
        }

        GameModeSetup m1 = menuSharedState.gameStartScript.modesetup;
        // The recorded random seed and the replay's mode and item configs go into the shared mode
        // setup. The runner is then set up and started, with GameStart and GameEnd as the
        // callbacks.
        replayRunner.randomseed = GameReplay.replayData.randomseed;
        m1.modeCfg = mc;
        m1.itemCfg = ic;
        m1.SetupRunner(replayRunner);
        replayRunner.StartRun(GameStart, GameEnd, false);
    }

    /// <summary>
    /// true shows the menu, its background and its input handling, and hides the in-game replay
    /// menu; false does the reverse.
    /// </summary>
    private void ToggleReplaysMenu(bool on) {
        menuScreen.ConsumingInputs = on;
        menuUI.SetActive(on);
        menuSharedState.gameStartScript.menuBG.SetActive(on);
        replayIngameMenu.SetActive(!on);
    }

    /// <summary>
    /// Run-start callback: removes the loading screen and adds each entry of spawnUIarr to the
    /// runner.
    /// </summary>
    private void GameStart() {
        HideLoadingScreen();
        for(int i = 0; i < menuSharedState.gameStartScript.spawnUIarr.Length; i++) {
            replayRunner.AddUI(menuSharedState.gameStartScript.spawnUIarr[i]);
        }
    }

    /// <summary>
    /// Run-end callback: swaps the runner's UI for the game end UI, then EndGameRoutine returns to
    /// the menu.
    /// </summary>
    private void GameEnd() {
        replayRunner.ClearUI();
        replayRunner.AddUI(menuSharedState.gameStartScript.spawnGameEndUI);
        StartCoroutine(EndGameRoutine());
    }

    /// <summary>
    /// Waits 2 scaled seconds, calls StartMusic with an empty id, then clears the recorded input
    /// and the runner. It loads MenuPreload from Resources asynchronously and shows the menu only
    /// after that load completes. An asset that is not a MenuPreload becomes null through as.
    /// </summary>
    private IEnumerator EndGameRoutine() {
        yield return new WaitForSeconds(2f);
        musicChanger.StartMusic("");
        setupinput.ClearFrames();
        replayRunner.ClearRunner();

        ResourceRequest request = Resources.LoadAsync<MenuPreload>("MenuPreload");
        yield return request;

        menuSystem.MenuPreload = request.asset as MenuPreload;
        menuSystem.GetMenuDataPreload();
        ToggleReplaysMenu(true);
    }
}
