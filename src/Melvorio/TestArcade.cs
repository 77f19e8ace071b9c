/*
 * Runs an arcade-match picker: at start the non-null entries of arcadeMatches are gathered into a
 * list, Update moves a marker through it from menu input and redraws a 25-line text window when
 * something changed, and confirming hands the chosen match to PlayArcade. PlayArcade fills the
 * runner's setup with one stage and two players, the confirming controller against a CPU, applies
 * mode and item settings, and starts the run with GameStart and GameEnd as callbacks. While
 * Running, Update does no menu polling. GameEnd shows the end UI, and two seconds later
 * EndGameRoutine clears the runner and reopens the menu.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Text;

namespace Melvorio
{
    public class TestArcade : MonoBehaviour
    {
        public ArcadeMatch[] arcadeMatches;

        public enum State
        {
            PickArcade,
            Running,
        }

        GameInput setupinput = new GameInput();
        /// <summary>
        /// Set whenever the marker, the list or the menu's visibility changes; Update rebuilds
        /// setupText only while it is true and then clears it, so the text is not rebuilt every
        /// frame.
        /// </summary>
        bool changed = true;
        StringBuilder sb = new StringBuilder();
        List<string> arcadeNames = new List<string>();
        /// <summary>
        /// Holds only the non-null entries of arcadeMatches, in their original order; marker
        /// indexes this list and arcadeNames, which are filled together.
        /// </summary>
        List<ArcadeMatch> arcadeMatchesExist = new List<ArcadeMatch>();

        public GameMetaData gmd;
        public GameRunner runner;
        public GameModeSetup modesetup;

        public GameObject setupmenu;
        public TextMesh setupText;

        public GameUIObject[] spawnUI;
        public GameUIObject spawnArcadeDialogueUI;
        public GameUIObject spawnGameEndUI;

        int marker = 0;
        /// <summary>
        /// Counts the seconds the stick has been held vertically and drives auto-repeat in Update;
        /// fastTickTimer accumulates toward the next repeat step.
        /// </summary>
        float holdDirTimer = 0f;
        float fastTickTimer = 0f;

        State state = State.PickArcade;
        int arcadeCount;

        GameController ctrl;
        
        void Start()
        {
            StartControllers.StartAll();
            changed = true;

            arcadeCount = 0;
            arcadeNames.Clear();
            arcadeMatchesExist.Clear();

            for (int i = 0; i < arcadeMatches.Length; i++)
            {
                if (arcadeMatches[i] != null)
                {
                    arcadeNames.Add(arcadeMatches[i].name);
                    arcadeMatchesExist.Add(arcadeMatches[i]);
                    arcadeCount++;
                }
            }

            changed = true;
            // Keeps a marker left from an earlier pick within the list's last index.
            if (marker > arcadeCount - 1)
            { marker = arcadeCount -1; }

            state = State.PickArcade;
            // Drops any buffered input frames so that an earlier press is not read as a menu
            // action.
            setupinput.ClearFrames();
        }

        void Update ()
        {
            if (state == State.PickArcade)
            {
                // The returned controller is kept in ctrl and later given to the human player in
                // PlayArcade.
                ctrl = Controllers.PollMenuWithEverythingGetController(ref setupinput);

                var pollbuf = setupinput.GetBuffer();

                // Confirming needs a controller; without one the frame is treated as navigation.
                if (Controllers.MenuYes(pollbuf) && ctrl != null)
                {
                    PlayArcade(arcadeMatchesExist[marker]);
                }
                else
                {
                    int dir = 0;
                    if (Controllers.MenuUp(pollbuf))
                    {
                        // Up gives a positive dir, which moves the marker toward index 0 below.
                        dir = 1;
                    }
                    else if (Controllers.MenuDown(pollbuf))
                    {
                        dir = -1;
                    }

                    GameInputState stickstate = pollbuf[0].state;
                    if (stickstate.Vertical != 0)
                    { holdDirTimer += Time.deltaTime; }
                    else
                    {
                        holdDirTimer = 0f;
                        fastTickTimer = 0f;
                    }

                    // Auto-repeat speeds up with hold time, because fastTickTimer gains one
                    // deltaTime for each threshold passed: after 0.3 s a step fires every 0.1 s,
                    // after 0.5 s every 0.05 s, after 0.8 s about every 0.033 s, and after 1.1 s
                    // every 0.025 s.
                    if (holdDirTimer > 0.3f)
                    { fastTickTimer += Time.deltaTime; }
                    if (holdDirTimer > 0.5f)
                    { fastTickTimer += Time.deltaTime; }
                    if (holdDirTimer > 0.8f)
                    { fastTickTimer += Time.deltaTime; }
                    if (holdDirTimer > 1.1f)
                    { fastTickTimer += Time.deltaTime; }

                    if (fastTickTimer > 0.1f)
                    {
                        // A repeat step uses the stick's own vertical value as the direction and
                        // replaces any dir set by an up or down press this frame.
                        dir = stickstate.Vertical;
                        fastTickTimer = 0f;
                    }

                    // These are page jumps of ten entries. They are checked last, so they override
                    // single steps, and Opt2 wins if both are pressed.
                    if (Controllers.MenuOpt3(pollbuf))
                    {
                        dir = -10;
                    }
                    if (Controllers.MenuOpt2(pollbuf))
                    {
                        dir = 10;
                    }

                    // The marker moves against dir and is clamped to the range 0 to arcadeCount -
                    // 1. For example, marker 4 with dir 10 gives -6, which is clamped to 0.
                    // Nothing changes when the marker is already at the end it would move toward.
                    if (dir > 0 && marker > 0)
                    {
                        marker -= dir;
                        if (marker < 0)
                        {
                            marker = 0;
                        }
                        changed = true;
                    }
                    else if (dir < 0 && marker < arcadeCount - 1)
                    {
                        marker -= dir;
                        if (marker > arcadeCount - 1)
                        {
                            marker = arcadeCount - 1;
                        }
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                sb.Clear();

                if (state == State.PickArcade)
                {
                    // The header shows the 1-based position and the total, for example 7/40.
                    sb.Append(marker + 1);
                    sb.Append('/');
                    sb.Append(arcadeCount);
                    sb.AppendLine();
                    sb.AppendLine();

                    // Aims for a 25-row window with the marker in row 13, pulled back so it never
                    // runs past the last entry or starts below 0. For example, with 100 entries
                    // and marker 95, start 83 is above 75, so rows 75 to 99 are shown. With fewer
                    // than 25 entries, start ends at 0.
                    int start = marker - 12;
                    if (marker - 12 > arcadeCount - 25)
                    {
                        start = arcadeCount - 25;
                    }
                    if (start < 0)
                    {
                        start = 0;
                    }

                    for (int a = 0; a < 25; a++)
                    {
                        int index = start + a;
                        // Rows past the end are skipped, so short lists print fewer lines.
                        if (index < arcadeCount && index < arcadeNames.Count)
                        {
                            sb.Append(marker == index ? " --> " : "     ");
                            sb.Append(arcadeNames[index]);
                            sb.AppendLine();
                        }
                    }
                }

                setupText.text = sb.ToString();
                changed = false;
            }
        }

        void PlayArcade(ArcadeMatch match)
        {
            // Hides the menu while the match runs; EndGameRoutine shows it again.
            setupmenu.SetActive(false);
            
            var setup = runner.Setup;

            setup.SetStageCount(1);
            if (setup.TryGetStage(0, out GameSetup.StageSetting stage))
            {
                stage.active = true;
                stage.agentId = match.stage;
                stage.skinId = string.Empty;

                // The match's stage meta is read into the slot, and its music started.
                for (int a = 0; a < gmd.stageMetas.Length; a++)
                {
                    var meta = gmd.stageMetas[a];
                    // The loop does not stop at the first match, so if several metas share the id,
                    // the last one's settings and music are what remain.
                    if (meta.id != match.stage) continue;
                    stage.ReadSettings(meta);

                    if (GameMusicSystem.TryGetInstance(out var m))
                    {
                        m.StartMusic(meta.musicIdDefault);
                    }
                }
            }

            // Player 0 is the human on the controller that confirmed the pick, on team 0. Player 1
            // is a CPU at the match's level on team 1, so attack and defend teams are kept apart.
            setup.SetPlayerCount(2);
            if (setup.TryGetPlayer(0, out var plr))
            {
                plr.active = true;
                plr.agentId = match.playerChar;
                plr.skinId = match.playerSkin;
                plr.colorIndex = match.playerColor;
                plr.controller = ctrl;
                plr.onTeam = 0;
                plr.attackteam = 0;
                plr.defendteam = 0;
            }
            if (setup.TryGetPlayer(1, out var opp))
            {
                opp.active = true;
                opp.agentId = match.opponentChar;
                opp.skinId = match.opponentSkin;
                opp.colorIndex = match.opponentColor;
                opp.controller = ComputerController.GetCPUCtrl(1, match.opponentCPUlevel);
                opp.onTeam = 1;
                opp.attackteam = 1;
                opp.defendteam = 1;
            }

            // Every arcade run passes a fixed seed of 0 to the runner.
            int randomseed = 0;
            var modeCfg = GameModeSetup.ModeConfig.Default;
            {
                modeCfg.criticalKOs = false;
                modeCfg.friendlyFire = false;
                modeCfg.mode = GameModeSetup.Mode.Arcade;
            }

            // Stored for GameStart, which runs as a callback after StartRun and reads stocks and
            // dialogue from it.
            pickedMatch = match;

            runner.randomseed = randomseed;
            modesetup.modeCfg = modeCfg;
            modesetup.itemCfg = match.items;
            // SetupRunner must come after modeCfg and itemCfg are assigned, and StartRun after
            // that. Switching to Running stops the menu polling in Update.
            modesetup.SetupRunner(runner);
            runner.StartRun(GameStart, GameEnd, false);

            state = State.Running;
        }

        ArcadeMatch pickedMatch;

        void GameStart()
        {
            // Every stock is zeroed first, so only slots 0 and 1 get counts, taken from the match.
            runner.SpawnedGame.stockindex.SetAllStocks(0);
            runner.SpawnedGame.stockindex.SetStock(0, pickedMatch.playerStocks);
            runner.SpawnedGame.stockindex.SetStock(1, pickedMatch.opponentStocks);
            
                for (int a = 0; a < spawnUI.Length; a++)
                {
                    runner.AddUI(spawnUI[a]);
                }

            // The dialogue UI is added after the other UI, and its dialogue is started from the
            // picked match.
            var obj = runner.AddUI(spawnArcadeDialogueUI) as ArcadeDialogueUI;
            obj.StartDialogue(pickedMatch.dialogue);
        }

        void GameEnd()
        {
            if (GameMusicSystem.TryGetInstance(out var m))
            {
                m.StopMusic();
            }

            // The match UI is replaced by the end screen before the delayed return to the menu.
            runner.ClearUI();
            runner.AddUI(spawnGameEndUI);

            StartCoroutine(EndGameRoutine());
        }

        IEnumerator EndGameRoutine()
        {
            // The end screen stays up for two seconds before the runner is cleared.
            yield return new WaitForSeconds(2f);

            // Buffered frames from the match are dropped so they are not read as menu input on
            // return.
            setupinput.ClearFrames();
            runner.ClearRunner();
            state = State.PickArcade;

            setupmenu.SetActive(true);
            changed = true;
        }
    }
}
