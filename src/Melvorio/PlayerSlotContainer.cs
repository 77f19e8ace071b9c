/*
 * Drives one player's slot on the character select screen: it holds the slot's closed, player or
 * CPU state, a PlayerSetup with team, CPU level, skin and color, and the chosen character, and
 * keeps the slot's UI in step with them. Setup must run first, since it builds Character and
 * PlayerSetup, registers the CPU level callbacks and applies the first valid state. Choices go
 * through SelectCharacter, SetSkin and SetColor, which update PlayerSetup, redraw the visualizer
 * and report to the onChanged callback passed to Setup. SetState also reaches into the shared
 * SetUpGame to close other slots, drop this player and free the token a cursor holds.
 */
namespace Melvorio {
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Random = UnityEngine.Random;

public class PlayerSlotContainer : MonoBehaviour {
    /// <summary>
    /// NoneSlot is the closed state: SetState gives it an actorCount of 0, and isActive is false
    /// while the slot is in it.
    /// </summary>
    public enum State
    {
        NoneSlot,
        PlayerSlot,
        CPUSlot
    }
    
    // Set on character select
    public SetUpGame.PlayerSetup PlayerSetup {get; private set;}

    /// <summary>
    /// Changed only by SetState, which also decides which stateObjects are visible.
    /// </summary>
    public State state { get; private set; }

    public int playerSlotIndex { get; private set; }

    public SetUpGame.Character Character { get; private set; }

    /// <summary>
    /// Handles from registering CPULevelUpdate on the two level sources; the plain and the team
    /// level menus both write into the same PlayerSetup.cpuLevel.
    /// </summary>
    private MenuValueSource<int>.Tag cpuLevelTag;
    private MenuValueSource<int>.Tag cpuLevelTeamTag;

    public CharacterSlotData selectedCharSlot { get; set; }

    public CharacterMetaData CurrentCharMeta { get; private set; }
    /// <summary>
    /// Character shown by PreviewCharacter while nothing is selected; HidePreview only reverts when
    /// asked to hide this same character.
    /// </summary>
    private CharacterMetaData currentPreview;

    /// <summary>
    /// SetState sets this to 1 for player and CPU slots and to 0 for a closed slot.
    /// </summary>
    public int actorCount;
    public SetUpGame gs;
    public PlayerToken playerToken;
    public CursorMovement playerCursor;
    public SetBindingEditObjects bindingsWindow;
    public bool characterIsSelected => CurrentCharMeta != null;
    
    private Action<PlayerSlotContainer> onChanged;
    
    public bool isReady => characterIsSelected;
    /// <summary>
    /// Also needs the object active in the hierarchy, so a hidden slot counts as inactive even when
    /// open.
    /// </summary>
    public bool isActive => gameObject.activeInHierarchy && state != State.NoneSlot;
    
    private SetUpGame setUpGame;
    
    /// <summary>
    /// Read anew on each use, so team and Sports checks follow whatever mode is configured at the
    /// time.
    /// </summary>
    private GameModeSetup.ModeConfig modeConfig => gs.sharedState.gameStartScript.modesetup.modeCfg;
    
    public void Setup(
        int slotIdx,
        CharacterSelectScreen.Mode selectMode,
        State[] validStates,
        Action<PlayerSlotContainer> onchange,
        SetUpGame setUpGame
    )
    {
        this.setUpGame = setUpGame;
        onChanged = onchange;
        playerSlotIndex = slotIdx;
        Character = new SetUpGame.Character();
        
        // Slots are spread round-robin over the teams: with four team tags, slot 5 starts on team
        // 5 % 4 = 1; in Sports mode only two teams exist, so slot 3 starts on team 1.
        int teamCount = teamTags.Length;
        if (modeConfig.mode == GameModeSetup.Mode.Sports)
        {
            teamCount = 2;
        }

        PlayerSetup = new SetUpGame.PlayerSetup(slotIdx % teamCount, Character);
        
        // The toggle is hidden when there is only one valid state, since there would be nothing to
        // switch to.
        slotToggle.Setup(this, validStates);
        slotToggle.gameObject.SetActive(validStates.Length > 1);
        // Both level menus start from the setup's current CPU level and report changes into it
        // through CPULevelUpdate.
        cpuLevelTag = cpuLevel.PushAndRegister(PlayerSetup.cpuLevel, CPULevelUpdate);
        cpuLevelTeamTag = cpuLevelTeam.PushAndRegister(PlayerSetup.cpuLevel, CPULevelUpdate);

        readyImage.sprite = notReadySprite;

        // Token and cursor keep a back-reference to this slot; LoadFromSetUp reaches the selected
        // character slot through the token's playerSlot.
        playerToken.playerSlot = this;
        playerCursor.playerSlot = this;

        // The shown number is one-based: slot 0 is labeled as player 1.
        playerTagText.SetString(Localization.abbr_player + (playerSlotIndex + 1));

        // validStates must have at least one entry; the first one is the starting state.
        SetState(validStates[0]);

        // Online modes show the ranking label in place of the player tag object.
        if (CharacterSelectScreen.ModeIsOnline(selectMode))
        {
            rankingLabel.gameObject.SetActive(true);
            pTag.SetActive(false);
        }
    }
    
    public void UpdateBadge(OnlineMatchInfoListItem onlineMatchInfoListItem)
    {
        // The badge id from the match entry indexes the badge unlock list; an empty image path
        // leaves the badge object as it was.
        int badgeId = VersusPlayerSlot.GetPlayerTagSpriteId(onlineMatchInfoListItem);
        string path = MenuSystem.CurrentSystem.BadgeUnlocks.GetItems()[badgeId].ItemInfo.imagePath;
        if (!path.Equals(""))
        {
            onlineBadge.gameObject.SetActive(true);
            onlineBadge.SetNativeSize = false;
            onlineBadge.SetResourceTexture(path);
        }
    }
    
    /// <summary>
    /// Drops the selection and hides the character, but leaves state, team and CPU level as they
    /// are, and does not call onChanged.
    /// </summary>
    public void Clear()
    {
        CurrentCharMeta = null;
        selectedCharSlot = null;
        Character.Clear();
        characterRenderVisualizer.gameObject.SetActive(false);
        readyImage.sprite = notReadySprite;
    }

    [Serializable]
    public struct ObjectsPerState
    {
        public State state;
        public GameObject[] objectsToShow;
    }

    [SerializeField]
    private ObjectsPerState[] stateObjects;

    public void SetState(State mode, CursorMovement cursorThatClicked = null)
    {
        state = mode;

        // Two passes: first every object listed under any state is hidden, then the objects of the
        // new state are shown, so an object listed under several states stays visible if one of
        // them matches. Null entries are skipped in both passes.
        foreach (ObjectsPerState obps in stateObjects)
        {
            foreach (GameObject o in obps.objectsToShow)
            {
                if (o != null)
                {
                    o.SetActive(false);
                }
            }
        }

        foreach (ObjectsPerState obps in stateObjects)
        {
            if (obps.state == mode)
            {
                foreach (GameObject o in obps.objectsToShow)
                {
                    if (o != null)
                    {
                        o.SetActive(true);
                    }
                }
            }
        }

        // Team and level widgets are hidden here and only the branch for the new state turns the
        // relevant ones back on.
        LevelMenu.SetActive(false);
        LevelMenuTeams.SetActive(false);
        teamButton.SetActive(false);
        teamsNavigationButtons.SetActive(false);
        teamBorder.gameObject.SetActive(false);

        switch (state)
        {
            case State.PlayerSlot:
                playerTag.sprite = coloredTagSprite;
                slotStatusText.text = Localization.GetText("menu_player")+(playerSlotIndex + 1);
                actorCount = 1;
                // Activate gets false for a human player here and true for a CPU in the CPU
                // branch.
                PlayerSetup.Activate(false);
                playerToken.gameObject.SetActive(true);

                teamsNavigationButtons.SetActive(modeConfig.teams);
                teamBorder.gameObject.SetActive(modeConfig.teams);
                
                // The button prompt images follow the controller of this slot's cursor.
                skinsButtonImage.controller = playerCursor.controller;
                controlsButtonImage.controller = playerCursor.controller;
                teamButtonImage.controller = playerCursor.controller;

                GameUISfxSystem.Instance.PlaySound("AddCPU");

                break;
            case State.CPUSlot:
                playerTag.sprite = coloredTagSprite;
                slotStatusText.text = Localization.GetText("menu_cpu");
                actorCount = 1;
                PlayerSetup.Activate(true);
                playerToken.gameObject.SetActive(true);
                playerCursor.ReleasePlayerToken();
                // Outside team modes only the plain level menu shows; in team modes the team level
                // menu, the team button and the border show instead.
                LevelMenu.SetActive(!modeConfig.teams);
                LevelMenuTeams.SetActive(modeConfig.teams);
                teamButton.SetActive(modeConfig.teams);
                teamBorder.gameObject.SetActive(modeConfig.teams);

                // When a cursor opened the CPU slot, that cursor takes the CPU's token, and every
                // other slot without a selected character is closed so no other player can click
                // it; slots that already have a character keep their state.
                if (cursorThatClicked != null)
                {
                    cursorThatClicked.SetCurrentPlayerToken(playerToken);
                    foreach (PlayerSlotContainer playerslot in gs.PlayerSlots)
                    {
                        if (playerslot != this)
                        {
                            //disable every non selected playerslot, so they can't be clicked by another player
                            if (!playerslot.characterIsSelected)
                            {
                                playerslot.SetState(State.NoneSlot);
                            }
                        }
                    }
                }

                GameUISfxSystem.Instance.PlaySound("AddCPU");

                break;
            // Closing clears the selection, tells SetUpGame to drop this player, hides the token
            // and makes the cursor still holding it, if any, let go.
            case State.NoneSlot:
                playerTag.sprite = grayTagSprite;
                slotStatusText.text = Localization.GetText("slot_state_closed");
                actorCount = 0;
                PlayerSetup.Deactivate();
                Clear();
                gs.DeactivePlayer(this);
                playerToken.gameObject.SetActive(false);
                
                CursorMovement cursorToken = gs.GetCursorHoldingToken(playerToken);
                if (cursorToken != null)
                {
                    cursorToken.ReleasePlayerToken();
                }
                break;
        }
        
        // In team modes the tag sprite set above is replaced by the current team's sprites.
        if (modeConfig.teams)
        {
            UpdateTeamVisuals();
        }
    }

    // Set the character visualiser to display the shown character
    // with the chosen skin
    private void ShowCharacter(CharacterMetaData chmd, int skinIdx, int color)
    {
        // A null character clears the slot; otherwise the background comes from the character's
        // preloaded UI element.
        if (chmd != null) {
            characterRenderVisualizer.ShowCharacter(chmd, false);
            characterRenderVisualizer.gameObject.SetActive(true);

            backgroundImage.SetSprite(CharactersDataPreload.GetCharacterUIElement(chmd.id).PlayerSlotBackground);
        }
        else
        {
            Clear();
        }
    }

    private void ShowCurrentCharacter()
    {
        ShowCharacter(CurrentCharMeta, PlayerSetup.skin, PlayerSetup.color);
    }

    /// <summary>
    /// Restores a saved setup by selecting its character, then moves the token held by this slot's
    /// cursor onto the selected character slot, so the cursor must be holding a token whose slot
    /// has a selectedCharSlot.
    /// </summary>
    public void LoadFromSetUp(SetUpGame.PlayerSetup setup)
    {
        List<CharacterMetaData> avaliableCharacters = gs.SelectableCharacters;
        SelectCharacter(setup.selCharacter.cmd);
        playerCursor.currentPlayerToken.transform.position = playerCursor.currentPlayerToken.playerSlot.selectedCharSlot.transform.position;
        
    }
    
    // Show the character without persisting the data
    public void PreviewCharacter(CharacterMetaData chmd)
    {
        // Previews only while nothing is selected, so hovering other characters after a pick shows
        // nothing new.
        if (CurrentCharMeta == null)
        {
            ShowCharacter(chmd, 0, 0);
            currentPreview = chmd;
            animator.PlayInFixedTime("Hover",0);
        }
    }

    // Stop previewing the character and show the current one again
    public void HidePreview(CharacterMetaData chmd)
    {
        // Matching the character keeps a hover-out from an older preview from undoing a newer one;
        // with no selection, showing the current character clears the slot.
        if (CurrentCharMeta == null && chmd == currentPreview)
        {
            ShowCurrentCharacter();
            currentPreview = null;
        }
    }

    // Select a new character 
    public void SelectCharacter(CharacterMetaData chmd)
    {
        // Selecting the same character again does nothing, so no sound, animation or callback
        // fires; passing null on an empty slot is also a no-op here.
        if (chmd == CurrentCharMeta)
        {
            return;
        }
        
        // Null deselects: the slot is cleared and listeners are still told of the change.
        if (chmd == null)
        {
            Clear();
            if (onChanged != null)
            {
                onChanged(this);
            }

            return;
        }
        
        CurrentCharMeta = chmd;
        GameVOSystem.Instance.EventsHandler.OnCharacterSelected(CurrentCharMeta);
        GameUISfxSystem.Instance.PlaySound("SelectCharacter");
        animator.PlayInFixedTime("Select", 0, 0);
        
        if (Character == null)
        {
            Character = new SetUpGame.Character();
        }

        Character.Setup(chmd, gs.Metadata);
        // Skin and color start over at 0, so indices chosen for an earlier character are not
        // carried to the new one.
        PlayerSetup.skin = 0;
        PlayerSetup.color = 0;

        // LoadFromSetUp later uses this slot's position to place the token.
        selectedCharSlot = gs.GetCharacterSlot(chmd);

        readyImage.sprite = readySprite;

        currentPreview = null;
        ShowCurrentCharacter();
        
        if (onChanged != null)
        {
            onChanged(this);
        }
    }
    
    public void SelectRandomCharacter()
    {
        List<CharacterMetaData> avaliableCharacters = gs.SelectableCharacters;
        // Random.Range with ints excludes the upper bound, so any index from 0 to Count - 1 can
        // come out; the list must not be empty.
        SelectCharacter(avaliableCharacters[Random.Range(0, avaliableCharacters.Count)]);
    }

    public void SetSkin(int idx)
    {
        // Ignored while no character is selected; the index is not range-checked here, so callers
        // keep it within the character's skins.
        if (CurrentCharMeta != null)
        {
            PlayerSetup.skin = idx;
            ShowCurrentCharacter();

            if (onChanged != null)
            {
                onChanged(this);
            }
        }
    }
    
    public void SetColor(int idx)
    {
        if (CurrentCharMeta != null)
        {
            PlayerSetup.color = idx;
            ShowCurrentCharacter();

            if (onChanged != null)
            {
                onChanged(this);
            }
        }
    }
    
    private void CPULevelUpdate(int value)
    {
        // Callback for both level menus registered in Setup.
        PlayerSetup.cpuLevel = value;
    }

    //for a character, the controller button was pressed
    public void OpenControllersMenu()
    {
        // Only the cursor whose player number matches the slot the bindings window belongs to may
        // open it.
        if (playerCursor.playerNumber != bindingsWindow.Slot.playerSlotIndex)
        {
            return;
        }
        
        if (!bindingsWindow.Opened)
        {
            // While the window is open the cursor's input goes through inputFlow; the window's
            // done callback pops it again.
            if(inputFlow != null)
                playerCursor.PushInputOverride(inputFlow);
            bindingsWindow.Show(() => {
                playerCursor.PopInputOverride(inputFlow);
            });
        }
    }

    public void UpdateRanking(long ranking)
    {
        // A ranking of 0 hides the label; other values do not show it again if it was hidden.
        rankingText.text = Localization.menu_player_comp_stat + ": " + ranking;
        if (ranking == 0)
        {
            rankingLabel.SetActive(false);
        }
    }

    //for a character, the controller button was pressed
    private void Update() {
        // An Opt0 press opens the bindings window unless the spectators object is showing, and in
        // either case ends this frame's handling, so Opt3 is not checked on the same frame.
        if (playerCursor.menuInput.IsButtonPress(MenuAction.ActionButton.Opt0)) {
            if (!setUpGame.SpectatorsObject.activeSelf) {
                OpenControllersMenu();
            }
            return;
        }
        if (playerCursor.menuInput.IsButtonPress(MenuAction.ActionButton.Opt3)
            && modeConfig.teams)
        {
            CycleTeams();
        }
    }

    /// <summary>
    /// Advances the team and wraps after the last one: with four team tags, team 3 goes to 0; in
    /// Sports mode, team 1 goes to 0.
    /// </summary>
    public void CycleTeams()
    {
        PlayerSetup.team++;
        
        int teamCount = teamTags.Length;
        if (modeConfig.mode == GameModeSetup.Mode.Sports)
        {
            teamCount = 2;
        }
        
        if (PlayerSetup.team >= teamCount)
        {
            PlayerSetup.team = 0;
        }
        
        UpdateTeamVisuals();
    }

    private void UpdateTeamVisuals()
    {
        // All four sprite arrays are indexed by team, so each needs an entry for every team that
        // Setup and CycleTeams can reach.
        playerTag.sprite = teamTags[PlayerSetup.team];
        teamTag.sprite = teamButtons[PlayerSetup.team];
        teamBorder.sprite = teamBorders[PlayerSetup.team];
        teamNavigation.sprite = teamNavigations[PlayerSetup.team];
    }

    [SerializeField]
    private TMPro.TMP_Text slotStatusText;
    [SerializeField]
    private RenderVisualizer characterRenderVisualizer;
    [SerializeField]
    private ToggleSlotState slotToggle;
    [SerializeField]
    private MenuIntSource cpuLevel;
    [SerializeField]
    private MenuIntSource cpuLevelTeam;
    [SerializeField]
    private Image readyImage;
    [SerializeField]
    private Sprite readySprite;
    [SerializeField]
    private Sprite notReadySprite;
    [SerializeField]
    private Image playerTag;
    
    [SerializeField]
    private Image teamTag;
    [SerializeField]
    private Image teamNavigation;
    [SerializeField]
    private Image teamBorder;

    [SerializeField] 
    private Sprite coloredTagSprite;
    [SerializeField] 
    private Sprite grayTagSprite;
    
    [SerializeField]
    private MenuInputFlow inputFlow;
    [SerializeField]
    private ButtonImage skinsButtonImage;
    [SerializeField]
    private ButtonImage controlsButtonImage;
    [SerializeField]
    private ButtonImage teamButtonImage;

    [SerializeField] 
    private GameObject teamsNavigationButtons;
    [SerializeField]
    private GameObject LevelMenu;
    [SerializeField]
    private GameObject LevelMenuTeams;
    [SerializeField] 
    private GameObject teamButton;

    [SerializeField]
    private MenuTextContent playerTagText;
    [SerializeField]
    private Animator animator;
    /// <summary>
    /// Its length sets the team count outside Sports mode.
    /// </summary>
    [SerializeField] 
    private Sprite[] teamTags;
    [SerializeField] 
    private Sprite[] teamButtons;
    [SerializeField] 
    private Sprite[] teamBorders;
    [SerializeField] 
    private Sprite[] teamNavigations;
    [SerializeField] 
    private GameObject rankingLabel;
    
    [SerializeField]
    private TMPro.TextMeshProUGUI rankingText;
    
    [SerializeField]
    private GameObject pTag;
    
    [SerializeField]
    private SetSlotPortrait onlineBadge;

    public SetSlotPortrait backgroundImage;
    public CharacterMetaData randomCharacterMetData;
    public Sprite DefaultBackground;
}
}
