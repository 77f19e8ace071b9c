/*
 * Runs a text-only setup menu for test matches: controller assignment, mode, items, teams, stage
 * and player choices, then launches a match and offers to save its replay. Start builds character
 * and stage lists from the metadata asset, repairs malformed entries and applies any custom match
 * overrides. Update advances a state machine once per frame, reading menu input and editing
 * modeConfigDefault, itemConfigDefault and the PlayerSetup array. A shared changed flag tells the
 * end of Update to rebuild the menu text. StartTest copies the choices into the runner's GameSetup
 * and into GameReplay.replayData and starts the run. The runner's end callback later shows results
 * and the replay prompt, and from there the flow loops back to controller setup.
 */
using static Melvorio.BufferHelp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Holds all menu state between frames. Nothing here advances while a match runs: Update has no
    /// case for Running, and only the runner's callbacks move the flow on.
    /// </summary>
    public class TestGame : MonoBehaviour
    {
        // ---------------------------------------------------------
        // SERIALIZED DATA
        // ---------------------------------------------------------

        public int playerCount = 4;
        /// <summary>
        /// When true, player select lets each controller pick its own character and ready up. When
        /// false, one merged input edits a selected player row, and start launches directly.
        /// </summary>
        public bool simple;
        /// <summary>
        /// Read only in StartTest, where it gates starting the stage's default music. GameEnd stops
        /// music whether or not this is set.
        /// </summary>
        public bool playMusic;
        /// <summary>
        /// Matters only in non-debug builds. There, entries flagged hide are left out of the
        /// character and stage lists built in Start.
        /// </summary>
        public bool hideHidden;

        /// <summary>
        /// Starts as an all-default instance, so Start can read its fields even when nothing
        /// assigns new data. An empty TestStage or TestCharacter means no override.
        /// </summary>
        private CustomMatchData customMatchData = new CustomMatchData();

        /// <summary>
        /// Replaces the overrides wholesale. Start reads them once, near its end, so data assigned
        /// after Start finishes is stored but does not reorder the lists.
        /// </summary>
        public void AssignCustomMatchData(CustomMatchData data)
        {
            customMatchData = data;
        }

        /// <summary>
        /// Supplies the characterMetas and stageMetas arrays read in Start. It is also passed to
        /// the replay data when naming a saved replay file.
        /// </summary>
        public GameMetaData gmd;
        /// <summary>
        /// Receives the game setup in StartTest and runs the match. It is cleared when the player
        /// continues past the replay screen.
        /// </summary>
        public GameRunner runner;
        /// <summary>
        /// Is given the edited mode and item configs in StartTest, then configures the runner
        /// through SetupRunner.
        /// </summary>
        public GameModeSetup modesetup;

        // =========================================================

        public GameObject setupmenu;
        /// <summary>
        /// Receives the rebuilt menu text. It is rewritten only on frames where changed is set.
        /// </summary>
        public TMP_Text setupText;
        /// <summary>
        /// Hidden when results appear, and shown again when the flow returns to controller setup.
        /// </summary>
        public GameObject background;
        /// <summary>
        /// During player select, only the first entries up to both playerCount and portraits.Length
        /// are updated.
        /// </summary>
        public TestingPortrait[] portraits;

        /// <summary>
        /// Each entry is added to the runner on every game start.
        /// </summary>
        public GameUIObject[] spawnUI;
        /// <summary>
        /// When set, the testUI entries are also added at game start, after spawnUI.
        /// </summary>
        public bool spawnTestUI;
        public GameUIObject[] testUI;


        /// <summary>
        /// Added on its own after the runner's UI is cleared at game end. It stays up for the
        /// two-second delay before results.
        /// </summary>
        public GameUIObject spawnGameEndUI;
        /// <summary>
        /// Shows results after a game, and is ticked every frame while in the SaveReplay state.
        /// </summary>
        public GameResultsRunner results;

        // ---------------------------------------------------------

        public GameModeSetup.ModeConfig modeConfigDefault;
        /// <summary>
        /// Holds the item frequency and per-item on/off flags edited in the items menu. At launch
        /// it is assigned to both the replay data and modesetup.
        /// </summary>
        public GameModeSetup.ItemConfig itemConfigDefault;
        // ---------------------------------------------------------

        private Character[] characters;
        /// <summary>
        /// Built in Start from the filtered metadata, and reordered only by SetFirstStage.
        /// selectedStage indexes into it.
        /// </summary>
        private Stage[] stages;
        // ---------------------------------------------------------

        public static Action LoadCustomMatchData;

        /// <summary>
        /// One input buffer per player slot. Only simple player select uses them, so each
        /// controller's presses are read apart from the merged setupinput.
        /// </summary>
        private GameInput[] simplesetupinputs;
        /// <summary>
        /// Dirty flag for the menu text. Any input that changes state sets it, the redraw at the
        /// end of Update clears it, and EndGameRoutine sets it so the replay prompt appears.
        /// </summary>
        private bool changed;

        /// <summary>
        /// Builds the lists the menus index into and repairs them, so later modulo and index
        /// arithmetic stays in range. The custom data callback runs first, then hidden entries are
        /// filtered, then validation runs. AutoSettings comes last, so it reorders the final,
        /// already repaired arrays.
        /// </summary>
        private void Start()
        {
            // Invoked before any other setup, so whatever its handler changes, including
            // customMatchData, is in place when the auto-settings check at the end of Start reads
            // it.
            if (LoadCustomMatchData != null)
                LoadCustomMatchData();

            // Critical KOs are forced off outside the editor. The mode menu applies the same rule
            // again after every toggle.
            if (!Application.isEditor)
                modeConfigDefault.criticalKOs = false;

            // ---------------------------------------------------------
            // SIMPLE SELECT SET UP

            simplesetupinputs = new GameInput[playerCount];

            // ---------------------------------------------------------
            // PLAYER SETUP

            players = new PlayerSetup[playerCount];
            // Both per-player arrays are sized to playerCount, and the menus in Update index
            // players over the same range.
            for (int i = 0; i < playerCount; i++)
            {
                simplesetupinputs[i] = new GameInput();
                players[i] = new PlayerSetup();
                // Default teams cycle through three values, so four players get teams 0, 1, 2, 0.
                // Leaving the items menu forward applies this pattern again.
                players[i].team = i % 3;
            }

            // ---------------------------------------------------------
            // CHARACTERS

            CharacterMetaData[] testCharacters = gmd.characterMetas;
            // Filtered entries are skipped, so positions in characters need not match positions in
            // gmd.characterMetas. Player setups store indices into this filtered list.
            List<Character> charList = new List<Character>();
            for (int i = 0; i < testCharacters.Length; i++)
            {
                Character character = new Character();
                CharacterMetaData cmd = testCharacters[i];

                if (!Debug.isDebugBuild && hideHidden && cmd.hide) // Skip hidden characters outside of debugging (if the setting allows it)
                    continue;

                // The metadata reference is kept so player select can later reach each skin's
                // portrait textures.
                character.cmd = cmd;
                character.id = cmd.id;
                // skins and colors are parallel arrays. For each skin f, skins[f] holds its id and
                // colors[f] the number of colors it offers, taken from the length of that skin's
                // locNames.
                character.skins = new string[cmd.skins.Length];
                character.colors = new int[cmd.skins.Length];
                for (int f = 0; f < cmd.skins.Length; f++)
                {
                    character.skins[f] = cmd.skins[f].id;
                    character.colors[f] = cmd.skins[f].locNames.Length;
                }
                charList.Add(character);
            }
            characters = charList.ToArray();

            // ---------------------------------------------------------
            // STAGES

            StageMetaData[] testStages = gmd.stageMetas;
            // Same filtering as for characters, so selectedStage indexes this filtered array, not
            // gmd.stageMetas.
            List<Stage> stageList = new List<Stage>();
            for (int i = 0; i < testStages.Length; i++)
            {
                Stage stage = new Stage();

                if (!Debug.isDebugBuild && hideHidden && testStages[i].hide) // Skip hidden stages outside of debugging (if the setting allows it)
                    continue;

                stage.id = testStages[i].id;
                // The whole metadata entry is kept because StartTest reads its settings and its
                // default music id.
                stage.stageSettings = testStages[i];
                stageList.Add(stage);
            }
            stages = stageList.ToArray();

            // ---------------------------------------------------------
            // ENSURE NO SETUP ERROR FOR EACH CHARACTER

            for (int f = 0; f < characters.Length; f++)
            {
                // Character is a class, so these repairs change the entry stored in characters
                // itself.
                Character character = characters[f];

                // Placehold character id
                if (string.IsNullOrWhiteSpace(character.id))
                {
                    // Logs and substitutes a placeholder id, so menu text and setup calls still
                    // receive a string.
                    Debug.LogError(("Tester needs character id to be a real string on index " + f));
                    character.id = "ERROR";
                }

                // Check skins
                if (character.skins.Length == 0)
                {
                    // At least one skin is guaranteed. Player select wraps skin indices with
                    // modulo skins.Length, which would divide by zero on an empty array.
                    Debug.LogError(("Tester needs at least 1 skin for character " + character.id));
                    character.skins = new string[1];
                    character.skins[0] = "ERROR";
                }

                // Fix colors
                if (character.colors.Length != character.skins.Length)
                {
                    // A length mismatch is resolved by reallocating colors to the skin count. The
                    // new entries start at zero, and the next loop raises them to one.
                    Debug.LogError(("Tester color/skin length mismatch for character " + character.id));
                    character.colors = new int[character.skins.Length];
                }

                // Every color count ends at least 1, because player select wraps color with modulo
                // colors[skin] and the CPU auto-fill divides by it as well.
                for (int q = 0; q < character.colors.Length; q++)
                {
                    if (character.colors[q] <= 0)
                    {
                        Debug.LogError(("Tester needs colors to be at least 1 on character " + character.id + " index " + q));
                        character.colors[q] = 1;
                    }
                }
            }

            // ---------------------------------------------------------

            StartControllers.StartAll();

            // Forces the first menu draw on the first Update.
            changed = true;

            // Auto-settings

            if (customMatchData.TestCharacter != "" || customMatchData.TestStage != "" || customMatchData.GoDirectlyToResults)
            {
                // Runs only after validation, so the entries it moves to the front are already
                // repaired.
                AutoSettings();
            }
        }

        /// <summary>
        /// Scratch list cleared every frame in controller setup. It gathers controllers already
        /// held by a player during the pass, so an empty slot does not take one that was already
        /// counted.
        /// </summary>
        private List<GameController> assignedCtrls = new List<GameController>();
        /// <summary>
        /// Refilled each frame with controllers whose stick is moving; moving a stick is how a
        /// controller joins.
        /// </summary>
        private List<GameController> movingCtrls = new List<GameController>();

        /// <summary>
        /// Merged menu input shared by every setup state. Each state transition calls ClearFrames
        /// on it before the next state reads it.
        /// </summary>
        private GameInput setupinput = new GameInput();
        /// <summary>
        /// Index into stages. It wraps in the stage menu, and is set to the model viewer stage when
        /// ModelViewer mode skips stage selection.
        /// </summary>
        private int selectedStage;
        private PlayerSetup[] players;

        /// <summary>
        /// Cursor row in non-simple player select, wrapping over players.Length.
        /// </summary>
        private int editplayer;
        /// <summary>
        /// Defaults to SetupControllers, the first enum member, so the flow starts at controller
        /// assignment.
        /// </summary>
        private State state;
        /// <summary>
        /// Cursor row in the mode menu. Row 0 is the mode itself, row 1 is critical KOs, and higher
        /// rows depend on the mode, up to maxEditMode.
        /// </summary>
        private int editMode;
        /// <summary>
        /// Row 0 is item frequency. Rows 1 to 21 each map to item index editItems - 1.
        /// </summary>
        private int editItems;
        /// <summary>
        /// Row 0 toggles teams and row 1 friendly fire. Rows 2 to playerCount + 1 edit
        /// players[editTeams - 2].
        /// </summary>
        private int editTeams;

        /// <summary>
        /// Frame count of the last finished game, captured in EndGameRoutine. It is written into a
        /// saved replay and shown in the replay prompt.
        /// </summary>
        private int replayFrames;
        /// <summary>
        /// Reset when results appear. Once a replay is saved, further menuNo presses on the prompt
        /// are ignored.
        /// </summary>
        private bool savedReplay;


        /// <summary>
        /// Reused for every menu rebuild and cleared before each one.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private int sameInput = 0;
        /// <summary>
        /// Collects menu button state from every assigned controller during controller setup. It is
        /// reset once per frame before polling.
        /// </summary>
        private GameInputState gis = new GameInputState();

        /// <summary>
        /// Runs one step of the setup state machine, then redraws the menu text if anything
        /// changed. Each case polls input, may move to a neighbouring state on menuNo or menuStart,
        /// and otherwise edits its current row. A single frame makes at most one state transition.
        /// </summary>
        private void Update()
        {
            switch (state)
            {
                case State.SetupControllers:
                    // Input
                    assignedCtrls.Clear();
                    movingCtrls.Clear();

                    // movingCtrls is rebuilt each frame, so only controllers moving their stick on
                    // this frame can join.
                    Controllers.GetControllersMovingStick(ref movingCtrls);

                    gis.reset();

                    // A slot that already holds a controller records it in assignedCtrls and polls
                    // it. An empty slot may take a moving controller that is not yet in
                    // assignedCtrls.
                    for (int i = 0; i < players.Length; i++)
                    {
                        PlayerSetup info = players[i];
                        if (info.ctrl == null)
                        {
                            // Take a controller from the moving pile (if one exists)
                            foreach (var ctrl in movingCtrls)
                            {
                                if (!assignedCtrls.Contains(ctrl))
                                {
                                    info.ctrl = ctrl;

                                    assignedCtrls.Add(ctrl);
                                    changed = true;
                                }
                            }
                        }
                        else
                        {
                            assignedCtrls.Add(info.ctrl);

                            // Input
                            info.ctrl.PollMenuIntoState(ref gis);
                        }
                    }

                    // Only controllers already assigned feed gis, so only they can press start to
                    // leave this screen.
                    setupinput.TakeStateMenu(gis, true);

                    // Move on
                    if (Controllers.MenuStart(setupinput.GetBuffer()))
                    {
                        // Activate and CPU by default
                        for (int q = 0; q < players.Length; q++)
                        {
                            players[q].active = true;
                            // On start, every slot is activated, and slots without a controller
                            // become CPUs. Player select can change this later.
                            players[q].cpu = players[q].ctrl == null;
                        }
                        state = State.SetupMode;
                        setupinput.ClearFrames();

                        changed = true;
                    }


                    break;
                case State.SetupMode:
                    // From here on the menus read input through PollMenuWithEverything instead of
                    // only the assigned controllers.
                    Controllers.PollMenuWithEverything(ref setupinput);

                    var setupbuff = setupinput.GetBuffer();

                    if (Controllers.MenuNo(setupbuff))
                    {
                        // Going back drops every controller assignment, so the controller screen
                        // starts empty.
                        for (int q = 0; q < players.Length; q++)
                        {
                            players[q].ctrl = null;
                        }
                        state = State.SetupControllers;
                        setupinput.ClearFrames();

                        changed = true;
                    }
                    else if (Controllers.MenuStart(setupbuff))
                    {
                        state = State.SetupItems;
                        setupinput.ClearFrames();

                        changed = true;
                    }
                    else if (editMode == 0)
                    {
                        // Row 0 cycles the mode through the values 0 to 6: right on 6 wraps to 0,
                        // and left on 0 wraps to 6.
                        if (Controllers.MenuRight(setupbuff))
                        {
                            // Outside the editor, value 4 (stage viewer) is skipped. Right from 3
                            // gives 4, which becomes 5; left from 5 gives 4, which becomes 3.
                            int index = (int)modeConfigDefault.mode + 1;
                            if (index >= 7)
                                index = 0;
                            // Don't allow stage viewer when not editor
                            if (!Application.isEditor && index == 4)
                                index = 5;
                            modeConfigDefault.mode = (GameModeSetup.Mode)index;

                            changed = true;
                        }
                        else if (Controllers.MenuLeft(setupbuff))
                        {
                            int index = (int)modeConfigDefault.mode - 1;
                            if (index < 0)
                                index = 6;
                            // Don't allow stage viewer when not editor
                            if (!Application.isEditor && index == 4)
                                index = 3;
                            modeConfigDefault.mode = (GameModeSetup.Mode)index;

                            changed = true;
                        }
                        else if (Controllers.MenuDown(setupbuff))
                        {
                            editMode = 1;
                            changed = true;
                        }
                    }
                    else
                    {
                        // Find max edit mode

                        int maxEditMode = 1;
                        // The last editable row for the current mode. Endless and both viewers
                        // have only the critical KOs row below the mode, and any mode not listed
                        // keeps 1 as well.
                        switch (modeConfigDefault.mode)
                        {
                            case GameModeSetup.Mode.Endless:
                                maxEditMode = 1;
                                break;
                            case GameModeSetup.Mode.Timed:
                                maxEditMode = 2;
                                break;
                            case GameModeSetup.Mode.Stock:
                                maxEditMode = 4;
                                break;
                            case GameModeSetup.Mode.Sports:
                                maxEditMode = 5;
                                break;
                            case GameModeSetup.Mode.StageViewer:
                                maxEditMode = 1;
                                break;
                            case GameModeSetup.Mode.ModelViewer:
                                maxEditMode = 1;
                                break;
                        }

                        // Up and down

                        if (Controllers.MenuUp(setupbuff))
                        {
                            // Moving up to row 0 hands control back to mode cycling on the next
                            // frame, since editMode == 0 selects the branch above.
                            editMode--;
                            if (editMode < 0)
                                editMode = 0;

                            changed = true;
                        }
                        else if (Controllers.MenuDown(setupbuff))
                        {
                            editMode++;
                            if (editMode > maxEditMode)
                                editMode = maxEditMode;

                            changed = true;
                        }
                        else
                        {
                            // Stuff everyone has

                            if (editMode == 1)
                            {
                                if (Controllers.MenuRight(setupbuff) || Controllers.MenuLeft(setupbuff)
                                    || Controllers.MenuYes(setupbuff))
                                {
                                    // Left, right or yes all flip critical KOs. Outside the editor
                                    // the check just below turns it straight back off.
                                    modeConfigDefault.criticalKOs = !modeConfigDefault.criticalKOs;
                                    changed = true;
                                }

                                // Can't work on release
                                if (!Application.isEditor)
                                    modeConfigDefault.criticalKOs = false;
                            }

                            switch (modeConfigDefault.mode)
                            {
                                case GameModeSetup.Mode.Endless:
                                    break;
                                case GameModeSetup.Mode.StageViewer:
                                    break;

                                case GameModeSetup.Mode.ModelViewer:
                                    break;

                                case GameModeSetup.Mode.Timed:
                                    if (editMode == 2)
                                    {
                                        if (Controllers.MenuRight(setupbuff))
                                        {
                                            // Time moves in one-minute steps of 3600 frames,
                                            // between one and ten minutes. 36000 frames is ten
                                            // minutes, and the menu shows timeFrames / 3600.
                                            modeConfigDefault.timeFrames += 60 * 60; // One minute of frames
                                            if (modeConfigDefault.timeFrames > 36000)
                                                modeConfigDefault.timeFrames = 36000;

                                            changed = true;
                                        }
                                        else if (Controllers.MenuLeft(setupbuff))
                                        {
                                            modeConfigDefault.timeFrames -= 60 * 60; // One minute of frames
                                            if (modeConfigDefault.timeFrames < 60 * 60)
                                                modeConfigDefault.timeFrames = 60 * 60;

                                            changed = true;
                                        }
                                    }
                                    break;
                                case GameModeSetup.Mode.Stock:
                                    // Stock mode adds three rows: 2 is the stock limit from 1 to
                                    // 10, 3 switches between timed and unlimited, and 4 is the
                                    // time limit with the same one-to-ten-minute bounds as Timed.
                                    if (editMode == 2)
                                    {
                                        if (Controllers.MenuRight(setupbuff))
                                        {
                                            modeConfigDefault.stockLimit += 1;
                                            if (modeConfigDefault.stockLimit > 10)
                                                modeConfigDefault.stockLimit = 10;

                                            changed = true;
                                        }
                                        else if (Controllers.MenuLeft(setupbuff))
                                        {
                                            modeConfigDefault.stockLimit -= 1;
                                            if (modeConfigDefault.stockLimit < 1)
                                                modeConfigDefault.stockLimit = 1;

                                            changed = true;
                                        }
                                    }
                                    if (editMode == 3)
                                    {
                                        if (Controllers.MenuRight(setupbuff) || Controllers.MenuLeft(setupbuff)
                                            || Controllers.MenuYes(setupbuff))
                                        {
                                            modeConfigDefault.timedStock = !modeConfigDefault.timedStock;
                                            changed = true;
                                        }
                                    }
                                    if (editMode == 4)
                                    {
                                        if (Controllers.MenuRight(setupbuff))
                                        {
                                            modeConfigDefault.timeFrames += 60 * 60; // One minute of frames
                                            if (modeConfigDefault.timeFrames > 36000)
                                                modeConfigDefault.timeFrames = 36000;

                                            changed = true;
                                        }
                                        else if (Controllers.MenuLeft(setupbuff))
                                        {
                                            modeConfigDefault.timeFrames -= 60 * 60; // One minute of frames
                                            if (modeConfigDefault.timeFrames < 60 * 60)
                                                modeConfigDefault.timeFrames = 60 * 60;

                                            changed = true;
                                        }
                                    }
                                    break;
                                case GameModeSetup.Mode.Sports:
                                    // Sports mode rows: 2 is time, 3 cycles the end condition
                                    // through 0 to 2, 4 cycles the ball type through 0 to 4, and 5
                                    // sets the score limit from 1 to 20.
                                    if (editMode == 2)
                                    {
                                        if (Controllers.MenuRight(setupbuff))
                                        {
                                            modeConfigDefault.timeFrames += 60 * 60; // One minute of frames
                                            if (modeConfigDefault.timeFrames > 36000)
                                                modeConfigDefault.timeFrames = 36000;

                                            changed = true;
                                        }
                                        else if (Controllers.MenuLeft(setupbuff))
                                        {
                                            modeConfigDefault.timeFrames -= 60 * 60; // One minute of frames
                                            if (modeConfigDefault.timeFrames < 60 * 60)
                                                modeConfigDefault.timeFrames = 60 * 60;

                                            changed = true;
                                        }
                                    }
                                    if (editMode == 3)
                                    {
                                        if (Controllers.MenuRight(setupbuff))
                                        {
                                            // The end condition wraps: right on 2 gives 0, and
                                            // left on 0 gives 2. The ball type below wraps the
                                            // same way between 4 and 0.
                                            int index = (int)modeConfigDefault.sportsEndCondition + 1;
                                            if (index > 2)
                                                index = 0;
                                            modeConfigDefault.sportsEndCondition = (GameModeSports.EndCondition)index;

                                            changed = true;
                                        }
                                        else if (Controllers.MenuLeft(setupbuff))
                                        {
                                            int index = (int)modeConfigDefault.sportsEndCondition - 1;
                                            if (index < 0)
                                                index = 2;
                                            modeConfigDefault.sportsEndCondition = (GameModeSports.EndCondition)index;

                                            changed = true;
                                        }
                                    }
                                    if (editMode == 4)
                                    {
                                        if (Controllers.MenuRight(setupbuff))
                                        {
                                            int index = (int)modeConfigDefault.sportsBallType + 1;
                                            if (index > 4)
                                                index = 0;
                                            modeConfigDefault.sportsBallType = (GameModeSports.Ball)index;

                                            changed = true;
                                        }
                                        else if (Controllers.MenuLeft(setupbuff))
                                        {
                                            int index = (int)modeConfigDefault.sportsBallType - 1;
                                            if (index < 0)
                                                index = 4;
                                            modeConfigDefault.sportsBallType = (GameModeSports.Ball)index;

                                            changed = true;
                                        }
                                    }
                                    if (editMode == 5)
                                    {
                                        if (Controllers.MenuRight(setupbuff))
                                        {
                                            modeConfigDefault.sportsScoreLimit += 1;
                                            if (modeConfigDefault.sportsScoreLimit > 20)
                                                modeConfigDefault.sportsScoreLimit = 20;

                                            changed = true;
                                        }
                                        else if (Controllers.MenuLeft(setupbuff))
                                        {
                                            modeConfigDefault.sportsScoreLimit -= 1;
                                            if (modeConfigDefault.sportsScoreLimit < 1)
                                                modeConfigDefault.sportsScoreLimit = 1;

                                            changed = true;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    break;
                case State.SetupItems:
                    // Item frequency + item_count

                    Controllers.PollMenuWithEverything(ref setupinput);

                    // Reuses the setupbuff local declared in the SetupMode case, since all
                    // sections of a C# switch share one scope.
                    setupbuff = setupinput.GetBuffer();

                    if (Controllers.MenuNo(setupbuff))
                    {
                        state = State.SetupMode;
                        setupinput.ClearFrames();

                        changed = true;
                    }
                    else if (Controllers.MenuStart(setupbuff))
                    {
                        // Sports forces teams on here, again on every teams toggle, and again when
                        // starting from the teams menu, so it is never played without teams.
                        if (modeConfigDefault.mode == GameModeSetup.Mode.Sports)
                            modeConfigDefault.teams = true;

                        for (int q = 0; q < players.Length; q++)
                        {
                            // Teams are reset to the default 0, 1, 2 pattern each time the items
                            // menu is left forward.
                            players[q].team = q % 3;
                        }

                        state = State.SetupTeams;
                        // ModelViewer skips team and stage selection. It jumps straight to player
                        // select with the stage whose id is stage_modelviewer, or index 0 if none
                        // matches.
                        if (modeConfigDefault.mode == GameModeSetup.Mode.ModelViewer)
                        {
                            state = State.SetupPlayers;
                            selectedStage = 0;

                            for (int f = 0; f < stages.Length; f++)
                            {
                                if (stages[f].id == "stage_modelviewer")
                                {
                                    selectedStage = f;
                                    break;
                                }
                            }
                        }

                        setupinput.ClearFrames();

                        changed = true;
                    }
                    else
                    {
                        // Up and down
                        int add = 0;
                        // Up and down move the cursor. Right gives +1 and left gives -1 only when
                        // the cursor did not move, and yes sets +1 regardless of the other
                        // presses.
                        if (Controllers.MenuUp(setupbuff))
                        {
                            editItems--;
                            if (editItems < 0)
                                editItems = 0;

                            changed = true;
                        }
                        else if (Controllers.MenuDown(setupbuff))
                        {
                            editItems++;
                            const int count = 21; // item count, after the frequency row
                            if (editItems > count)
                                editItems = count;

                            changed = true;
                        }
                        else if (Controllers.MenuRight(setupbuff))
                        {
                            add = 1;
                        }
                        else if (Controllers.MenuLeft(setupbuff))
                        {
                            add = -1;
                        }

                        if (Controllers.MenuYes(setupbuff))
                            add = 1;

                        if (add != 0)
                        {
                            // Row 0 adjusts frequency within 0 to 10. Any other row toggles its
                            // item, so left and right both just flip it; for example, editItems 3
                            // flips item index 2.
                            if (editItems == 0)
                            {
                                itemConfigDefault.frequency = Mathf.Clamp(itemConfigDefault.frequency + add, 0, 10);
                            }
                            else
                            {
                                itemConfigDefault.SetItem(editItems - 1, !(itemConfigDefault.GetItem(editItems - 1)));
                            }

                            changed = true;
                        }
                    }
                    break;
                case State.SetupTeams:
                    Controllers.PollMenuWithEverything(ref setupinput);

                    setupbuff = setupinput.GetBuffer();

                    if (Controllers.MenuUp(setupbuff))
                    {
                        editTeams--;
                        if (editTeams < 0)
                            editTeams = 0;

                        changed = true;
                    }
                    else if (Controllers.MenuDown(setupbuff))
                    {
                        editTeams++;
                        if (editTeams > playerCount + 1)
                            editTeams = playerCount + 1;

                        changed = true;
                    }
                    else if (Controllers.MenuNo(setupbuff))
                    {
                        state = State.SetupItems;
                        setupinput.ClearFrames();

                        changed = true;
                    }
                    else if (Controllers.MenuStart(setupbuff))
                    {
                        // Start leaves the teams menu only when the team layout suits the mode.
                        // Otherwise the press does nothing.
                        bool start = false;

                        if (modeConfigDefault.mode == GameModeSetup.Mode.Sports)
                        {
                            // Teams 0 to 7 are recorded as bits in one byte, and the set bits are
                            // counted to get the number of distinct teams. For example, controlled
                            // players on teams 0, 0 and 2 set bits 0 and 2, so teamCount is 2.
                            byte assignedTeamBits = 0;
                            int assignedPlayers = 0;
                            for (int f = 0; f < players.Length; f++)
                            {
                                if (players[f].ctrl != null)
                                {
                                    assignedPlayers++;

                                    int team = players[f].team;
                                    if (team >= 0 && team < 8)
                                        assignedTeamBits = ByteUtility.SetBit(assignedTeamBits, team, true);
                                }
                            }

                            int teamCount = 0;
                            for (int f = 0; f < 8; f++)
                            {
                                if (ByteUtility.GetBit(assignedTeamBits, f))
                                    teamCount++;
                            }


                            modeConfigDefault.teams = true;

                            // Sports counts only players holding a controller. It starts with
                            // exactly two distinct teams, or with a single controlled player.
                            start = (teamCount == 2 || assignedPlayers == 1);
                        }
                        else if (modeConfigDefault.teams)
                        {
                            // With teams on in other modes, active players are counted, and at
                            // least two distinct teams are needed.
                            byte assignedTeamBits = 0;
                            for (int f = 0; f < players.Length; f++)
                            {
                                if (players[f].active)
                                {
                                    int team = players[f].team;
                                    if (team >= 0 && team < 8)
                                        assignedTeamBits = ByteUtility.SetBit(assignedTeamBits, team, true);
                                }
                            }

                            int teamCount = 0;
                            for (int f = 0; f < 8; f++)
                            {
                                if (ByteUtility.GetBit(assignedTeamBits, f))
                                    teamCount++;
                            }


                            start = teamCount >= 2;
                        }
                        else
                        {
                            // Without teams, each player's team becomes its own index.
                            for (int f = 0; f < players.Length; f++)
                            {
                                players[f].team = f;
                            }

                            start = true;
                        }

                        if (start)
                        {
                            state = State.SetupStage;
                            setupinput.ClearFrames();

                            changed = true;
                        }
                    }
                    else
                    {
                        // Rows 0 and 1 toggle on left, right or yes. Player rows respond only to
                        // left and right.
                        switch (editTeams)
                        {
                            case 0:
                                if (Controllers.MenuLeft(setupbuff) || Controllers.MenuRight(setupbuff)
                                    || Controllers.MenuYes(setupbuff))
                                {
                                    modeConfigDefault.teams = !modeConfigDefault.teams;

                                    if (modeConfigDefault.mode == GameModeSetup.Mode.Sports)
                                        modeConfigDefault.teams = true;

                                    changed = true;
                                }
                                break;
                            case 1:
                                if (Controllers.MenuLeft(setupbuff) || Controllers.MenuRight(setupbuff)
                                    || Controllers.MenuYes(setupbuff))
                                {
                                    modeConfigDefault.friendlyFire = !modeConfigDefault.friendlyFire;

                                    changed = true;
                                }
                                break;
                        }

                        if (editTeams > 1)
                        {
                            // Player rows start at 2, so with four players editTeams 2 to 5 edit
                            // players[0] to players[3]. Teams cycle through 0, 1 and 2, shown as
                            // A, B and C.
                            var player = players[editTeams - 2];
                            if (Controllers.MenuRight(setupbuff))
                            {
                                player.team += 1;

                                if (player.team > 2)
                                    player.team = 0;

                                changed = true;
                            }
                            else if (Controllers.MenuLeft(setupbuff))
                            {
                                player.team -= 1;

                                if (player.team < 0)
                                    player.team = 2;

                                changed = true;
                            }
                        }
                    }

                    break;
                case State.SetupStage:
                    Controllers.PollMenuWithEverything(ref setupinput);

                    setupbuff = setupinput.GetBuffer();

                    // Input is handled only on frames when the buffer holds at least one entry.
                    if (setupbuff.Length > 0)
                    {
                        if (Controllers.MenuRight(setupbuff))
                        {
                            // The stage index wraps both ways: right on the last stage gives 0,
                            // and left on 0 gives stages.Length - 1.
                            selectedStage = (selectedStage + 1) % stages.Length;

                            changed = true;
                        }
                        else if (Controllers.MenuLeft(setupbuff))
                        {
                            selectedStage--;
                            if (selectedStage < 0)
                                selectedStage = stages.Length - 1;

                            changed = true;
                        }

                        if (Controllers.MenuNo(setupbuff))
                        {
                            state = State.SetupTeams;
                            setupinput.ClearFrames();

                            changed = true;
                        }
                        else if (Controllers.MenuStart(setupbuff))
                        {
                            state = State.SetupPlayers;
                            setupinput.ClearFrames();

                            // Simple mode clears each player's own input buffer and ready flag, so
                            // players must ready up again each time they reach player select.
                            if (simple)
                            {
                                for (int i = 0; i < playerCount; i++)
                                {
                                    simplesetupinputs[i].ClearFrames();
                                    players[i].simpleready = false;
                                }
                            }

                            changed = true;
                        }
                    }
                    break;

                case State.SetupPlayers:
                    Controllers.PollMenuWithEverything(ref setupinput);
                    setupbuff = setupinput.GetBuffer();
                    if (setupbuff.Length > 0)
                    {
                        // In simple mode, every slot with a controller reads its own buffer and
                        // edits its own character. Slots without a controller are set inactive and
                        // not CPU.
                        if (simple)
                        {
                            // Starts true and is cleared by any controlled player who is not
                            // ready, so the game launches on the frame every controlled player is
                            // ready.
                            bool allReady = true;

                            for (int i = 0; i < players.Length; i++)
                            {
                                PlayerSetup info = players[i];

                                if (info.ctrl == null)
                                {
                                    info.active = false;
                                    info.cpu = false;
                                }
                                else
                                {
                                    info.active = true;
                                    info.cpu = false;

                                    // Input
                                    Controllers.PollMenuWith(ref simplesetupinputs[i], info.ctrl);
                                    BufferHelp.SlicedBuffer buff = simplesetupinputs[i].GetBuffer();

                                    // Actual processing
                                    if (Controllers.MenuRight(buff))
                                    {
                                        // Changing character keeps skin and color when they are
                                        // still in range for the new character, and resets each to
                                        // 0 otherwise. For example, skin 2 on a character with two
                                        // skins becomes 0.
                                        info.character = (info.character + 1) % characters.Length;

                                        if (info.skin >= characters[info.character].skins.Length)
                                            info.skin = 0;
                                        if (info.color >= characters[info.character].colors[info.skin])
                                            info.color = 0;

                                        changed = true;
                                    }

                                    if (Controllers.MenuLeft(buff))
                                    {
                                        info.character -= 1;
                                        if (info.character < 0)
                                            info.character = characters.Length - 1;

                                        if (info.skin >= characters[info.character].skins.Length)
                                            info.skin = 0;
                                        if (info.color >= characters[info.character].colors[info.skin])
                                            info.color = 0;

                                        changed = true;
                                    }

                                    // Opt0 and Opt1 step the skin down and up. Opt2 and Opt3 step
                                    // the color down and up within the current skin's color count.
                                    if (Controllers.MenuOpt0(buff))
                                    {
                                        info.skin -= 1;
                                        if (info.skin < 0)
                                            info.skin = characters[info.character].skins.Length - 1;

                                        changed = true;
                                    }
                                    if (Controllers.MenuOpt1(buff))
                                    {
                                        // Stepping the skin up also resets color to 0 if the new
                                        // skin offers fewer colors.
                                        info.skin = (info.skin + 1) % characters[info.character].skins.Length;

                                        if (info.color >= characters[info.character].colors[info.skin])
                                            info.color = 0;

                                        changed = true;
                                    }
                                    if (Controllers.MenuOpt2(buff))
                                    {
                                        info.color -= 1;
                                        if (info.color < 0)
                                            info.color = characters[info.character].colors[info.skin] - 1;

                                        changed = true;
                                    }
                                    if (Controllers.MenuOpt3(buff))
                                    {
                                        info.color = (info.color + 1) % characters[info.character].colors[info.skin];
                                        changed = true;
                                    }

                                    if (Controllers.MenuStart(buff))
                                    {
                                        // Start toggles ready, so a second press cancels it.
                                        info.simpleready = !info.simpleready;
                                        changed = true;
                                    }

                                    if (!info.simpleready)
                                        allReady = false;
                                }
                            }

                            // Back is read from the merged buffer, not from the per-player ones.
                            if (Controllers.MenuNo(setupbuff))
                            {
                                state = State.SetupStage;
                                setupinput.ClearFrames();

                                changed = true;
                            }
                            else if (allReady)
                            {
                                // Auto-setup second player if 1 player
                                int count = 0;
                                // Counts the slots holding a controller. With exactly one, slot 1
                                // is filled as a CPU opponent before launching.
                                for (int i = 0; i < playerCount; i++)
                                {
                                    if (players[i].ctrl != null)
                                    {
                                        count++;
                                    }
                                }
                                if (count == 1)
                                {
                                    players[1].active = true;
                                    players[1].cpu = true;
                                    players[1].cpuskill = 0;
                                    // The CPU takes the color after player one's, wrapped by its
                                    // own skin's color count; player one on color 2 with a
                                    // three-color skin gives 0. Its team is player one's team plus
                                    // one, modulo 3, so the two teams differ.
                                    players[1].color = (players[0].color + 1) % characters[players[1].character].colors[players[1].skin];

                                    players[1].team = (players[0].team + 1) % 3;
                                }
                                StartTest();

                                changed = true;
                            }
                        }
                        else
                        {
                            // Non-simple mode: one merged input moves a cursor over all slots and
                            // edits the selected one.
                            if (Controllers.MenuDown(setupbuff))
                            {
                                editplayer = (editplayer + 1) % players.Length;

                                changed = true;
                            }
                            else if (Controllers.MenuUp(setupbuff))
                            {
                                editplayer--;
                                if (editplayer < 0)
                                    editplayer = players.Length - 1;

                                changed = true;
                            }
                            else
                            {
                                PlayerSetup info = players[editplayer % players.Length];

                                if (Controllers.MenuYes(setupbuff))
                                {
                                    // Yes cycles the slot through three states: active CPU, then
                                    // active human, then off, then back to active CPU.
                                    if (info.active && info.cpu)
                                        info.cpu = false;
                                    else if (info.active)
                                        info.active = false;
                                    else
                                    {
                                        info.active = true;
                                        info.cpu = true;
                                    }

                                    changed = true;
                                }

                                if (Controllers.MenuRight(setupbuff))
                                {
                                    info.character = (info.character + 1) % characters.Length;

                                    if (info.skin >= characters[info.character].skins.Length)
                                        info.skin = 0;
                                    if (info.color >= characters[info.character].colors[info.skin])
                                        info.color = 0;

                                    changed = true;
                                }

                                if (Controllers.MenuLeft(setupbuff))
                                {
                                    info.character -= 1;
                                    if (info.character < 0)
                                        info.character = characters.Length - 1;

                                    if (info.skin >= characters[info.character].skins.Length)
                                        info.skin = 0;
                                    if (info.color >= characters[info.character].colors[info.skin])
                                        info.color = 0;

                                    changed = true;
                                }

                                // The held button decides what Opt0 and Opt1 edit. Holding Opt2
                                // edits color, holding Opt3 edits CPU skill (0 to 9 with wrap),
                                // and otherwise they edit skin. Only the first buffer entry's
                                // state is checked for the hold.
                                if (setupbuff[0].state.menuOpt2 == GameInputState.btnState.HOLD)   // Color
                                {
                                    if (Controllers.MenuOpt0(setupbuff))
                                    {
                                        info.color -= 1;
                                        if (info.color < 0)
                                            info.color = characters[info.character].colors[info.skin] - 1;

                                        changed = true;
                                    }
                                    if (Controllers.MenuOpt1(setupbuff))
                                    {
                                        info.color = (info.color + 1) % characters[info.character].colors[info.skin];
                                        changed = true;
                                    }
                                }
                                else if (setupbuff[0].state.menuOpt3 == GameInputState.btnState.HOLD)   // CPU Skill
                                {
                                    if (Controllers.MenuOpt0(setupbuff))
                                    {
                                        info.cpuskill -= 1;
                                        if (info.cpuskill < 0)
                                            info.cpuskill = 9;

                                        changed = true;
                                    }
                                    if (Controllers.MenuOpt1(setupbuff))
                                    {
                                        info.cpuskill = (info.cpuskill + 1) % 10;
                                        changed = true;
                                    }
                                }
                                else                                                                    // Skin
                                {
                                    if (Controllers.MenuOpt0(setupbuff))
                                    {
                                        info.skin -= 1;
                                        if (info.skin < 0)
                                            info.skin = characters[info.character].skins.Length - 1;

                                        changed = true;
                                    }
                                    if (Controllers.MenuOpt1(setupbuff))
                                    {
                                        info.skin = (info.skin + 1) % characters[info.character].skins.Length;

                                        if (info.color >= characters[info.character].colors[info.skin])
                                            info.color = 0;

                                        changed = true;
                                    }
                                }
                            }

                            // Start launches immediately in this mode, with whatever active and
                            // CPU flags the slots currently have.
                            if (Controllers.MenuNo(setupbuff))
                            {
                                state = State.SetupStage;
                                setupinput.ClearFrames();

                                changed = true;
                            }
                            else if (Controllers.MenuStart(setupbuff))
                            {
                                StartTest();
                                changed = true;
                            }
                        }
                    }
                    break;
                case State.SaveReplay:
                    // Results keep animating while the prompt waits. deltaTime times 60 converts
                    // seconds into 60-per-second frames, so a 1/60 s frame passes 1.0.
                    results.UpdateResults(Time.deltaTime * 60);

                    Controllers.PollMenuWithEverything(ref setupinput);

                    setupbuff = setupinput.GetBuffer();
                    // Back saves the replay, and only once. If CanSaveReplay is false, the prompt
                    // stays as it is.
                    if (!savedReplay && Controllers.MenuNo(setupbuff))
                    {
                        // Save

                        if (ReplayFiles.CanSaveReplay())
                        {
                            // Saved with the frame count captured when the game ended, and with
                            // the file name the replay data builds from gmd.
                            ReplayFiles.SaveCurrentReplay(GameReplay.replayData.GetReplayFilename(gmd), replayFrames, GameReplay.replayData);

                            savedReplay = true;
                            changed = true;
                        }
                    }
                    else if (Controllers.MenuStart(setupbuff))
                    {
                        // Continue tears down the results and the runner, then returns to
                        // controller setup. Players keep their controllers, because that screen
                        // only fills empty slots.
                        background.SetActive(true);
                        results.HideResults();
                        runner.ClearRunner();

                        state = State.SetupControllers;
                        setupinput.ClearFrames();

                        changed = true;
                    }
                    break;
            }

            // Controller setup redraws every frame so the join prompt can blink.
            if (state == State.SetupControllers)
                changed = true;

            // Rebuild menu if something changed
            if (changed)
            {
                // The whole menu text is rebuilt from the current state each time it changes.
                sb.Clear();

                switch (state)
                {
                    case State.SetupControllers:

                        sb.AppendLine("ASSIGN CONTROLLERS");
                        sb.AppendLine();

                        for (int i = 0; i < players.Length; i++)
                        {
                            PlayerSetup info = players[i];

                            sb.Append("P");
                            sb.Append(i + 1);
                            sb.Append(' ');

                            if (info.ctrl != null)
                            {
                                sb.Append("Controller: ");
                                sb.Append(info.ctrl.FancyName());
                            }
                            else
                            {
                                sb.Append("Controller: ");
                                // The join prompt shows during the first half of each second, so
                                // it blinks once per second.
                                if ((Time.time % 1.0f) < 0.5f)
                                    sb.Append("MOVE STICK TO JOIN");
                            }
                            sb.AppendLine();
                        }

                        sb.AppendLine();
                        sb.AppendLine("Press start to setup mode");

                        break;
                    case State.SetupMode:

                        sb.AppendLine("SETUP MODE");
                        sb.AppendLine();
                        sb.AppendLine("menuNo: return to controller setup");
                        sb.AppendLine("up/down/left/right: configure game mode");
                        sb.AppendLine("Press start to setup items");

                        sb.AppendLine();
                        // A row under the cursor is prefixed with an arrow, and other rows with
                        // the same width of spaces, which keeps rows aligned.
                        sb.Append(editMode == 0 ? "-->   " : "      ");
                        sb.AppendLine(modeConfigDefault.mode.ToString());

                        sb.Append(editMode == 1 ? "-->   " : "      ");
                        sb.Append("Critical KOs ");
                        sb.AppendLine(modeConfigDefault.criticalKOs ? "ON" : "OFF");

                        switch (modeConfigDefault.mode)
                        {
                            case GameModeSetup.Mode.Timed:
                                sb.Append(editMode == 2 ? "-->   " : "      ");
                                sb.Append("Time: ");
                                // Integer division shows whole minutes, so 7200 frames shows 2.
                                sb.Append(modeConfigDefault.timeFrames / 3600);
                                sb.AppendLine(" minutes");
                                break;
                            case GameModeSetup.Mode.Stock:
                                sb.Append(editMode == 2 ? "-->   " : "      ");
                                sb.Append("Stocks: ");
                                sb.AppendLine(modeConfigDefault.stockLimit.ToString());
                                sb.Append(editMode == 3 ? "-->   " : "      ");
                                sb.Append("Timed: ");
                                sb.AppendLine(modeConfigDefault.timedStock ? "TIMED" : "UNLIMITED");

                                sb.Append(editMode == 4 ? "-->   " : "      ");
                                sb.Append("Time: ");
                                sb.Append(modeConfigDefault.timeFrames / 3600);
                                sb.AppendLine(" minutes");
                                break;
                            case GameModeSetup.Mode.Sports:
                                sb.Append(editMode == 2 ? "-->   " : "      ");
                                sb.Append("Time: ");
                                sb.Append(modeConfigDefault.timeFrames / 3600);
                                sb.AppendLine(" minutes");

                                sb.Append(editMode == 3 ? "-->   " : "      ");
                                sb.Append("End Condition: ");
                                sb.AppendLine(modeConfigDefault.sportsEndCondition.ToString());

                                sb.Append(editMode == 4 ? "-->   " : "      ");
                                sb.Append("Ball type: ");
                                sb.AppendLine(modeConfigDefault.sportsBallType.ToString());
                                sb.Append(editMode == 5 ? "-->   " : "      ");
                                sb.Append("Score Limit: ");
                                sb.Append(modeConfigDefault.sportsScoreLimit);
                                break;
                        }

                        break;

                    case State.SetupItems:

                        sb.AppendLine("SETUP ITEMS");
                        sb.AppendLine();
                        sb.AppendLine("menuNo: return to mode setup");
                        sb.AppendLine("up/down/left/right/yes: configure items");
                        sb.AppendLine("Press start to setup teams");

                        sb.AppendLine();
                        sb.Append(editItems == 0 ? "-->   " : "      ");
                        sb.Append("Item Frequency: ");
                        sb.Append(itemConfigDefault.frequency);
                        sb.AppendLine();

                        // Must match the count used by the items cursor, so every row shown can be
                        // reached.
                        const int items = 21; // Item count
                        for (int it = 0; it < items; ++it)
                        {
                            sb.Append(editItems == it + 1 ? "-->   " : "      ");

                            if (itemConfigDefault.GetItem(it))
                                sb.Append("ON    ");
                            else
                                sb.Append("OFF   ");

                            // Each row label is the name of the Items enum value cast from the
                            // row's index.
                            sb.AppendLine(((GameModeSetup.Items)it).ToString());
                        }

                        break;

                    case State.SetupTeams:

                        sb.AppendLine("SETUP TEAMS");
                        sb.AppendLine();
                        sb.AppendLine("menuNo: return to item setup");
                        sb.AppendLine("up/down/left/right: configure teams");

                        sb.AppendLine();
                        sb.Append(editTeams == 0 ? "-->   " : "      ");
                        sb.Append("TEAMS: ");
                        sb.AppendLine(modeConfigDefault.teams ? "ON" : "OFF");

                        sb.Append(editTeams == 1 ? "-->   " : "      ");
                        sb.Append("FRIENDLY FIRE: ");
                        sb.AppendLine(modeConfigDefault.friendlyFire ? "ON" : "OFF");

                        for (int i = 0; i < playerCount; i++)
                        {
                            var player = players[i];
                            sb.Append(editTeams == i + 2 ? "-->   " : "      ");
                            sb.Append("PLAYER TEAM: ");
                            // Team values 0 to 2 show as A to C; any other value prints no letter.
                            switch (player.team)
                            {
                                case 0:
                                    sb.Append('A');
                                    break;
                                case 1:
                                    sb.Append('B');
                                    break;
                                case 2:
                                    sb.Append('C');
                                    break;
                            }
                            sb.Append("   ");

                            if (player.ctrl != null)
                                sb.Append(player.ctrl.FancyName());
                            else
                                sb.Append("Unassigned");

                            sb.AppendLine();
                        }

                        break;

                    case State.SetupStage:
                        sb.AppendLine("SELECT STAGE");
                        sb.AppendLine();
                        sb.AppendLine("menuNo: return to teams setup");
                        sb.AppendLine("left/right: select stage");
                        sb.AppendLine();
                        sb.AppendLine("Stage: " + stages[selectedStage].id);
                        sb.AppendLine();
                        sb.AppendLine("Press start to setup players");
                        break;

                    case State.SetupPlayers:

                        // PORTRAIT HACK
                        for (int i = 0; i < playerCount && i < portraits.Length; i++)
                        {
                            // The portrait is picked by color modulo the number of textures, so a
                            // color past the end wraps; with three textures, color 4 shows texture
                            // 1. An empty texture list leaves the portrait unchanged.
                            var info = players[i];
                            var tex = characters[info.character].cmd.skins[info.skin].resPortraits;

                            if (tex.Length > 0)
                                portraits[i].SetResourceTexture(tex[info.color % tex.Length]);
                        }



                        sb.AppendLine("SELECT CHARACTER");
                        sb.AppendLine();
                        sb.AppendLine("menuNo: return to stage setup");
                        if (simple)
                        {
                            sb.AppendLine("left/right: select character");
                            sb.AppendLine("PRESS START TO READY UP");
                            sb.AppendLine();
                            for (int i = 0; i < playerCount; i++)
                            {
                                var player = players[i];

                                // Simple mode lists only slots that hold a controller.
                                if (player.ctrl != null)
                                {
                                    sb.Append("P"); sb.Append(i + 1);
                                    sb.Append(" --- ");
                                    sb.Append(characters[player.character].id); sb.Append(" - ");
                                    sb.Append(characters[player.character].skins[player.skin]); sb.Append(" - COL"); sb.Append(player.color);
                                    if (player.simpleready)
                                        sb.Append("  READY!!");
                                    sb.AppendLine();
                                }
                            }
                        }
                        else
                        {
                            sb.AppendLine("up/down: select player");
                            sb.AppendLine("left/right: select character");
                            sb.AppendLine("menuYes: toggle ACTIVE/CPU/OFF");
                            sb.AppendLine("menuOpt 2/3: hold to set color/cpuskill");
                            sb.AppendLine("menuOpt 0/1: cycle skin/color/cpuskill");
                            sb.AppendLine();
                            for (int i = 0; i < playerCount; i++)
                            {
                                var player = players[i];
                                var selected = editplayer == i;
                                // The selected row is marked XXX. Its status reads CPU, ACTIVE or
                                // OFF from the active and cpu flags.
                                sb.AppendLine((selected ? "XXX " : "--- ") + (player.active ? (player.cpu ? "CPU " : "ACTIVE ") : "OFF ") + (characters[player.character].id));

                                if (selected)
                                {
                                    sb.AppendLine("   >>> Skin: " + (characters[player.character].skins[player.skin]));
                                    sb.AppendLine("   >>> Color: " + (player.color));
                                    if (player.cpu)
                                        sb.AppendLine("   >>> CPU Skill: " + (player.cpuskill));
                                }
                            }

                            sb.AppendLine();
                            sb.AppendLine("Press start to load and test");
                        }
                        break;


                    case State.SaveReplay:
                        sb.Append("SAVE REPLAY? (");
                        sb.Append(replayFrames);
                        sb.AppendLine(" frames)");
                        sb.AppendLine();

                        if (savedReplay)
                        {
                            sb.AppendLine("Saved replay!");
                            sb.AppendLine("MenuStart: continue");
                        }
                        else
                        {
                            sb.AppendLine("MenuNo: save replay");
                            sb.AppendLine("MenuStart: continue");
                        }
                        break;
                }

                // Cleared before the text is written. Any change on a later frame sets it again.
                changed = false;

                setupText.text = sb.ToString();
            }
        }

        /// <summary>
        /// Turns the menu choices into a one-stage match and starts it. Each setting is written
        /// twice: into the runner's GameSetup for play, and into GameReplay.replayData for replay
        /// saving. Configs and replay input channels are set before modesetup configures the
        /// runner, and StartRun comes last. The menu is hidden, and the state stays Running until
        /// the end callback moves it on.
        /// </summary>
        private void StartTest()
        {
            setupmenu.SetActive(false);

            // Setup game!
            GameSetup setup = runner.Setup;

            // Exactly one stage slot is used, and TryGetStage(0) then fills it.
            setup.SetStageCount(1);

            if (setup.TryGetStage(0, out GameSetup.StageSetting stage))
            {
                // The replay's stage entry is read, given the selected stage id, and stored back.
                var stageSetup = GameReplay.replayData.stage;

                var selectedStageMeta = stages[selectedStage];

                stage.active = true;
                stage.agentId = selectedStageMeta.id;
                stage.skinId = "";
                // The stage's runtime settings come from the selected StageMetaData entry.
                stage.ReadSettings(selectedStageMeta.stageSettings);

                stageSetup.StageID = selectedStageMeta.id;
                GameReplay.replayData.stage = stageSetup;


                // Load and start music manager
                if (playMusic && GameMusicSystem.TryGetInstance(out var musicSys))
                {
                    // Music starts only when playMusic is set and a music system instance exists.
                    musicSys.StartMusic(selectedStageMeta.stageSettings.musicIdDefault);
                }
            }

            // All playerCount slots are configured, including inactive ones, which carry active
            // false.
            setup.SetPlayerCount(playerCount);
            for (int i = 0; i < playerCount; i++)
            {
                if (setup.TryGetPlayer(i, out GameSetup.PlayerSetting player))
                {
                    // Each slot's online name is blanked, and the replay is marked offline further
                    // down.
                    GameReplay.replayData.onlineNames[i] = "";
                    var playerSetup = GameReplay.replayData.players[i];
                    PlayerSetup testplayer = players[i];

                    player.active = testplayer.active;
                    player.agentId = characters[testplayer.character].id;
                    player.skinId = characters[testplayer.character].skins[testplayer.skin];
                    player.colorIndex = testplayer.color;
                    // CPU slots get a computer controller at their skill. A human slot without a
                    // controller falls back to a computer controller too.
                    if (testplayer.cpu)
                        player.controller = ComputerController.GetCPUCtrl(i, testplayer.cpuskill);
                    else
                        player.controller = testplayer.ctrl ?? ComputerController.GetCPUCtrl(i, testplayer.cpuskill);

                    // With teams on, onTeam carries the shared team. Without friendly fire,
                    // attackteam and defendteam equal that team, so teammates share hit groups.
                    // With friendly fire, each player uses its own index for both, so teammates
                    // are separate for hit checks while still on one team.
                    if (modeConfigDefault.teams)
                    {
                        playerSetup.team = (byte)testplayer.team;

                        player.onTeam = testplayer.team;
                        if (modeConfigDefault.friendlyFire) // Mess around with hit checking stuffs to allow friendly fire
                        {
                            player.attackteam = i;
                            player.defendteam = i;
                        }
                        else
                        {
                            player.attackteam = testplayer.team;
                            player.defendteam = testplayer.team;
                        }
                    }
                    else
                    {
                        // Without teams, each slot is its own team, numbered by its index in every
                        // field.
                        playerSetup.team = (byte)i;

                        player.onTeam = i;
                        player.attackteam = i;
                        player.defendteam = i;
                    }

                    // The replay entry mirrors the runtime setup, then is stored back into the
                    // array.
                    playerSetup.active = testplayer.active;
                    playerSetup.CharacterID = player.agentId;
                    playerSetup.SkinID = player.skinId;
                    playerSetup.color = (byte)testplayer.color;
                    playerSetup.cpu = testplayer.cpu;
                    playerSetup.cpulevel = 1;
                    GameReplay.replayData.players[i] = playerSetup;
                }
            }

            // The same seed goes to both the replay data and the runner.
            int seed = 0; // Did not care

            GameReplay.replayData.gameVersion = 2010;
            GameReplay.replayData.randomseed = seed;
            GameReplay.replayData.itemCfg = itemConfigDefault;
            GameReplay.replayData.modeCfg = modeConfigDefault;
            GameReplay.replayData.online = false;
            // Called only after every player's replay entry is filled.
            GameReplay.replayData.ConfigInputChannels();

            runner.randomseed = seed;
            modesetup.modeCfg = modeConfigDefault;
            modesetup.itemCfg = itemConfigDefault;
            // modesetup receives the same configs stored in the replay, and configures the runner
            // before the run starts.
            modesetup.SetupRunner(runner);

            // GameStart and GameEnd are handed over as callbacks; the menu flow resumes from
            // GameEnd.
            runner.StartRun(GameStart, GameEnd, true);

            // Update has no Running case, so menu input is ignored until EndGameRoutine sets
            // SaveReplay.
            state = State.Running;
        }

        /// <summary>
        /// Start callback: adds the standard UI, then the test UI when spawnTestUI is set.
        /// </summary>
        private void GameStart()
        {
            for (int i = 0; i < spawnUI.Length; i++)
            {
                runner.AddUI(spawnUI[i]);
            }

            if (spawnTestUI)
            {
                for (int i = 0; i < testUI.Length; i++)
                {
                    runner.AddUI(testUI[i]);
                }
            }
        }

        /// <summary>
        /// End callback: stops music if a music system exists, replaces the runner's UI with the
        /// game-end UI, and starts the coroutine that shows results.
        /// </summary>
        private void GameEnd()
        {
            if (GameMusicSystem.TryGetInstance(out var musicSys))
            {
                musicSys.StopMusic();
            }

            runner.ClearUI();

            runner.AddUI(spawnGameEndUI);

            StartCoroutine(EndGameRoutine());
        }

        private IEnumerator EndGameRoutine()
        {
            // The game-end UI stays up for two seconds of scaled time before the results replace
            // it.
            yield return new WaitForSeconds(2.0f);

            // Read after the delay from runner.SpawnedGame; this is the frame total stored with a
            // saved replay.
            replayFrames = runner.SpawnedGame.NextFrameIndex;

            // Reset so the prompt offers saving again for this game.
            savedReplay = false;
            setupinput.ClearFrames();

            // Show results!
            GameInstance calcResults = runner.ResultsCalcGame();
            runner.ClearUI();

            // Results use the mode config that modesetup held for this game.
            results.DisplayResults(new GameResults(runner, calcResults, modesetup.modeCfg, false, false, false, 0), runner, false);

            state = State.SaveReplay;

            // The setup menu reappears for the replay prompt, while the background stays hidden
            // behind the results.
            setupmenu.SetActive(true);
            background.SetActive(false);

            // Makes the replay prompt draw on the next Update.
            changed = true;
        }


        // --------------
        // TEST SETTINGS

        private void AutoSettings()
        {
            // Moves the requested stage and character to index 0. The stage menu then opens on
            // that stage, and every slot starts on that character, since PlayerSetup.character
            // defaults to 0. An empty string skips that part.
            if (customMatchData.TestStage != "")
            {
                SetFirstStage(customMatchData.TestStage);
            }

            if (customMatchData.TestCharacter != "")
            {
                SetFirstCharacter(customMatchData.TestCharacter);
            }
        }





        /// <summary>
        /// Finds the last stage whose id matches, defaulting to 0. It then shifts every earlier
        /// stage one place right and puts the found one first, so the others keep their order. For
        /// example, A, B, C, D with C requested gives index 2; the copy yields A, A, B, D, and
        /// writing C at 0 gives C, A, B, D. An id that matches nothing leaves the order unchanged.
        /// </summary>
        public void SetFirstStage(string stageID)
        {
            int index = 0;
            for (int i = 0; i < stages.Length; i++)
            {
                if (stages[i].id == stageID)
                    index = i;
            }

            //Remove stage move it to position 1 step 1, make sure stage appears first in stage selection menu

            var stageToRemove = stages.GetValue(index);

            // Array.Copy treats an overlapping source and destination in the same array as if
            // copying through a temporary, so the right shift does not repeat values.
            Array.Copy(stages, 0, stages, 1, index);
            stages.SetValue(stageToRemove, 0);
        }


        /// <summary>
        /// Same move-to-front as SetFirstStage, applied to characters. Entries after the found
        /// index stay where they are, and entries before it move one place right.
        /// </summary>
        public void SetFirstCharacter(string characterID)
        {
            int index = 0;
            for (int i = 0; i < characters.Length; i++)
            {
                if (characters[i].id == characterID)
                    index = i;
            }

            //Remove character move it to position 1 step 1, make sure character appears first in character selection menu

            var characterToRemove = characters.GetValue(index);

            Array.Copy(characters, 0, characters, 1, index);
            characters.SetValue(characterToRemove, 0);
        }








        // DATA STRUCS
        public class CustomMatchData
        {
            /// <summary>
            /// An empty string means no override. Start runs AutoSettings when TestStage or
            /// TestCharacter is non-empty, or when GoDirectlyToResults is set.
            /// </summary>
            public string TestStage = "";
            public string TestCharacter = "";

            public string TestCharacter2 = "";
            public string TestCharacter3 = "";
            public string TestCharacter4 = "";

            public int TestInput = 1; // Mailbox Scene Default
            public int TestInput2 = 0;
            public int TestInput3 = 0;
            public int TestInput4 = 0;


            public bool AutoStartGame = true; //Mailbox Scene Default

            public bool GoDirectlyToResults = false;

            public bool PlayMusic = false;
            public bool CriticalKOs = false;
        }

        /// <summary>
        /// One selectable character. skins and colors are parallel arrays indexed by skin, and
        /// Start guarantees at least one skin, matching lengths and every color count at least 1.
        /// </summary>
        public class Character
        {
            public string id;
            public string[] skins;
            public int[] colors;
            /// <summary>
            /// Kept so player select can reach each skin's portrait textures.
            /// </summary>
            public CharacterMetaData cmd;
        }

        /// <summary>
        /// One selectable stage: its id is shown in the menu, and its metadata is read at launch.
        /// </summary>
        public class Stage
        {
            public string id;
            public StageMetaData stageSettings;
        }

        /// <summary>
        /// Menu choices for one slot. character, skin and color are indices into the Character
        /// arrays, and the menus keep team between 0 and 2.
        /// </summary>
        public class PlayerSetup
        {
            /// <summary>
            /// Slots start active and CPU; controller setup and player select change these.
            /// </summary>
            public bool active = true;
            public bool cpu = true;
            /// <summary>
            /// Null until a moving controller joins this slot, and cleared when going back from
            /// mode setup.
            /// </summary>
            public GameController ctrl;
            /// <summary>
            /// Cycles from 0 to 9 in the non-simple player menu.
            /// </summary>
            public int cpuskill;
            public int character;
            public int skin;
            public int color;

            public int team;

            /// <summary>
            /// Used only by simple player select.
            /// </summary>
            public bool simpleready;
        }

        /// <summary>
        /// The setup members run in menu order: back moves one step earlier and start one step
        /// later, except that ModelViewer skips teams and stage. Running covers the live match, and
        /// SaveReplay the post-game prompt.
        /// </summary>
        public enum State
        {
            SetupControllers,
            SetupMode,
            SetupItems,
            SetupTeams,
            SetupStage,
            SetupPlayers,
            /// <summary>
            /// Set by StartTest, and left only when EndGameRoutine sets SaveReplay.
            /// </summary>
            Running,
            SaveReplay,
        }
    }
}
