/*
 * Plays a text dialogue script in arcade mode, moving portraits and agents and revealing lines as
 * the script commands. StartDialogue resets the text box, stores the portrait paths and starts
 * RunDialogue as a coroutine, which reads the script one line at a time. UpdateUI, called each
 * frame by the runner, polls menu input into bfr and ticks portrait movement; the coroutine reads
 * bfr whenever it resumes. When the script ends, or when no dialogue is given, the overlay is
 * hidden, the UI objects in spawnUIarr are added to the runner, and the arcade mode's
 * dialogueFinished flag is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using UnityEngine;

namespace Melvorio
{
    public class ArcadeDialogueUI : GameUIObject
    {
        public GameUIObject[] spawnUIarr;
        GameRunner runner;
        GameModeArcade arcade;

        [SerializeField]
        GameObject hide;
        [SerializeField]
        ArcadeDialogueText dialogue;
        [SerializeField]
        ArcadeDialoguePortrait[] portraits;
        public float offsetDist;
        /// <summary>
        /// Portrait texture paths from the current dialogue; SETPORTRAIT picks one by index. Stays
        /// null until StartDialogue runs, which keeps UpdateUI from moving portraits before then.
        /// </summary>
        string[] portraitPaths;
        /// <summary>
        /// One target offset per portrait slot, already multiplied by offsetDist.
        /// </summary>
        float[] portraitOffsets;

        GameInput input = new GameInput();
        /// <summary>
        /// Input buffer that UpdateUI refreshes each frame. The coroutine never polls input itself,
        /// so it only sees new input while the runner keeps calling UpdateUI.
        /// </summary>
        BufferHelp.SlicedBuffer bfr;

        GameAgent[] players;

        /// <summary>
        /// Expects the spawned mode to be a GameModeArcade. Copies its player agents in order so
        /// that AGENTSTATE and TARGETAGENT indices match them.
        /// </summary>
        public override void Prepare(GameRunner gr, GameInstance game)
        {
            runner = gr;
            arcade = gr.SpawnedMode as GameModeArcade;
            int players = arcade.PlayerAgents;
            this.players = new GameAgent[players];
            for(int i = 0; i < players; i++)
            {
                this.players[i] = arcade.GetPlayerAgent(i);
            }
        }

        public override void UpdateUI()
        {
            Controllers.PollMenuWithEverything(ref input);
            bfr = input.GetBuffer();

            if (portraitPaths != null)
                MoveAllPortraits();
        }

        public void StartDialogue(ArcadeDialogue dlg)
        {
            // A null dialogue finishes at once, taking the same steps RunDialogue takes at its
            // end.
            if(dlg == null)
            {
                hide.SetActive(false);
                for (int i = 0; i < spawnUIarr.Length; i++)
                {
                    runner.AddUI(spawnUIarr[i]);
                }
                arcade.dialogueFinished = true;
                return;
            }
            StartDialogue(dlg.resPortraitPaths, dlg.dialogueScript.text);
        }

        public void StartDialogue(string[] portraitPaths, string _dialogue)
        {
            dialogue.Initialize();
            this.portraitPaths = portraitPaths;
            portraitOffsets = new float[portraits.Length];
            // Polling once here gives bfr a value before the coroutine's first read.
            Controllers.PollMenuWithEverything(ref input);
            bfr = input.GetBuffer();
            StartCoroutine(RunDialogue(new StringReader(_dialogue)));
        }
        /// <summary>
        /// Each line is split on single spaces: the first word picks a command and the rest are its
        /// arguments. Blank lines and lines starting with # are skipped, and unknown commands or
        /// arguments that fail to parse are ignored. Every line costs at least one frame because of
        /// the yield at the bottom of the loop. The script ends at END_DIALOGUE or at the end of
        /// the text.
        /// </summary>
        IEnumerator RunDialogue(StringReader tr)
        {
            string line = tr.ReadLine();
            // Slots used by the MY* commands, set by TARGETPORTRAIT and TARGETAGENT; both are 0
            // until then.
            int targetPortrait = 0;


            int targetAgent = 0;
            bool run = true;
            while(run)
            {

                if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                {
                    string[] p = line.Split(' ');
                    if(p.Length > 0)
                    {
                        string tag = p[0];
                        int tmp;
                        int tmp2;

                        switch (tag)
                        {
                            #region Control stuff
                            // Stops after the current line; the loop still reads one more line and
                            // yields a frame before leaving.
                            case "END_DIALOGUE":
                                run = false;
                                break;
                            case "WAIT_MS":
                                if (p.Length > 1 && int.TryParse(p[1], out tmp))
                                {
                                    // Uses real time, so a script line such as "WAIT_MS 500" waits
                                    // 0.5 s even while Time.timeScale is 0.
                                    yield return new WaitForSecondsRealtime(tmp * 0.001f);
                                }
                                break;
                            case "WAIT_INPUT":
                                dialogue.ToggleTalkBlip(true);
                                // Waits for a yes, no or start press in bfr. The two end-of-frame
                                // waits let at least one more frame pass, so UpdateUI can refresh
                                // bfr before the next command reads it and a following TALK is not
                                // cut short by the same no press.
                                while (!Controllers.MenuYes(bfr) && !Controllers.MenuNo(bfr) && !Controllers.MenuStart(bfr))
                                {
                                    yield return null;
                                }
                                yield return new WaitForEndOfFrame();
                                yield return new WaitForEndOfFrame();
                                dialogue.ToggleTalkBlip(false);
                                break;
                                #endregion
                            #region Rendering Stuff
                            case "SETPORTRAIT":
                                if (p.Length > 2 && int.TryParse(p[1], out tmp) 
                                    && int.TryParse(p[2], out tmp2))
                                {
                                    SetPortrait(tmp, tmp2);
                                }
                                break;
                            case "OFFSETPORTRAIT":
                                if (p.Length > 2 && int.TryParse(p[1], out tmp)
                                    && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float offset))
                                {
                                    if (p.Length > 3 && int.TryParse(p[3], out tmp2))
                                    {
                                        // A fourth word above 0 snaps the portrait. For example,
                                        // "OFFSETPORTRAIT 1 -0.5 1" stores -0.5 × offsetDist for
                                        // slot 1 and calls MovePortrait with an infinite time
                                        // step.
                                        SetPortraitOffset(tmp, offset, tmp2 > 0);
                                    }
                                    else
                                        SetPortraitOffset(tmp, offset, false);
                                }
                                break;
                            case "DEACTPORTRAIT":
                                if (p.Length > 1 && int.TryParse(p[1], out tmp))
                                    DeactivatePortrait(tmp);
                                break;

                            case "PORTRAITBEHAVE":
                                if (p.Length > 2 && int.TryParse(p[1], out tmp)
                                    && int.TryParse(p[2], out tmp2))
                                {
                                    // The number is cast straight to the enum: 0 is Static, 1
                                    // Talking, 2 Agitated and 3 None.
                                    SetPortraitBehaviour(tmp, (ArcadeDialoguePortrait.PortraitBehaviour)tmp2);
                                }
                                break;
                            case "TARGETPORTRAIT":
                                if (p.Length > 1 && int.TryParse(p[1], out tmp))
                                    targetPortrait = tmp;
                                break;
                            case "MYPORTRAITBEHAVE":
                                if (p.Length > 1 && int.TryParse(p[1], out tmp2))
                                {
                                    SetPortraitBehaviour(targetPortrait, (ArcadeDialoguePortrait.PortraitBehaviour)tmp2);
                                }
                                break;
                                #endregion
                            case "NAMETAG":
                                if (p.Length > 1)
                                {
                                    dialogue.SetNameTag(p[1]);
                                }
                                break;
                            case "NAMETAGRAW":
                                if (p.Length > 1)
                                {
                                    // Rejoins the words the line was split into, so a name can
                                    // contain spaces.
                                    string t = p[1];
                                    for (int f = 2; f < p.Length; f++)
                                    {
                                        t += " " + p[f];
                                    }
                                    dialogue.SetNameTag(t, false);
                                }
                                break;
                            case "CLEARTALK":
                                dialogue.ClearDialogue();
                                break;
                            case "TALK":
                                if (p.Length > 1)
                                {
                                    // Reveals the line one more character per step, starting after
                                    // the text already shown, and waits (1/60)/TextSpeed real
                                    // seconds per step. A no press ends the reveal early, and the
                                    // full line is always shown after the loop.
                                    char[] arr = dialogue.SetDialogue(p, out int end, out int pt);
                                    while(pt < end)
                                    {
                                        dialogue.SetDialogueText(arr, 0, pt++);
                                        if(Controllers.MenuNo(bfr))
                                        {
                                            yield return new WaitForEndOfFrame();
                                            yield return new WaitForEndOfFrame();
                                            break;
                                        }
                                        yield return new WaitForSecondsRealtime((1f / 60f) / dialogue.TextSpeed);
                                    }
                                    dialogue.SetDialogueText(arr);
                                }
                                break;
                            case "TALKRAW":
                                if (p.Length > 1)
                                {
                                    // The out arguments land in the opposite order from TALK: pt
                                    // holds the full length and end holds the count already shown,
                                    // and the loop counts end up to pt.
                                    char[] arr = dialogue.SetDialogue(p, out int pt, out int end, false);
                                    while (end < pt)
                                    {
                                        dialogue.SetDialogueText(arr, 0, end++);
                                        if (Controllers.MenuNo(bfr))
                                        {
                                            yield return new WaitForEndOfFrame();
                                            yield return new WaitForEndOfFrame();
                                            break;
                                        }
                                        yield return new WaitForSecondsRealtime((1f / 60f) / dialogue.TextSpeed);
                                    }
                                    dialogue.SetDialogueText(arr);
                                }
                                break;
                            case "TALKSPEED":
                                if (p.Length > 1)
                                {
                                    dialogue.SetTextSpeed(p);
                                }
                                break;
                            case "AGENTSTATE":
                                // The agent index is checked against the players array, and agents
                                // without a state machine are skipped. The third word is a state
                                // name, looked up through GetStateId.
                                if(p.Length > 2 && int.TryParse(p[1], out tmp) && tmp > -1 && tmp < players.Length &&
                                    players[tmp].TryGetStateMachine(out GameAgentStateMachine sm))
                                {
                                    sm.CancelToState(sm.GetStateId(p[2]));
                                }
                                break;
                            case "AGENTSTATEPROXY":
                                if (p.Length > 2 && int.TryParse(p[1], out tmp) && tmp > -1 && tmp < players.Length &&
                                    players[tmp].TryGetStateMachine(out GameAgentStateMachine sm2))
                                {
                                    sm2.DoAllActionsInState(sm2.GetStateId(p[2]));
                                }
                                break;
                            case "TARGETAGENT":
                                if (p.Length > 1 && int.TryParse(p[1], out tmp))
                                {
                                    // Switches the text box side and the visible portrait
                                    // together, and remembers the agent for MYAGENTSTATE and
                                    // MYAGENTSTATEPROXY.
                                    dialogue.SwapTargetAgent(tmp);
                                    SwapTargetAgent(tmp);
                                    targetAgent = tmp;
                                }
                                break;
                            case "MYAGENTSTATE":
                                if (p.Length > 1 && targetAgent > -1 && targetAgent < players.Length &&
                                    players[targetAgent].TryGetStateMachine(out GameAgentStateMachine sm3))
                                {
                                    sm3.CancelToState(sm3.GetStateId(p[1]));
                                }
                                break;
                            case "MYAGENTSTATEPROXY":
                                if (p.Length > 1 && targetAgent > -1 && targetAgent < players.Length &&
                                    players[targetAgent].TryGetStateMachine(out GameAgentStateMachine sm4))
                                {
                                    sm4.DoAllActionsInState(sm4.GetStateId(p[1]));
                                }
                                break;
                            case "DLGBOX":
                                if(p.Length > 1)
                                    int.TryParse(p[1], out tmp);
                                break;
                        }
                    }
                }
                // Reading the next line here lets the loop stop as soon as the text runs out, even
                // without END_DIALOGUE.
                line = tr.ReadLine();
                if (line == null)
                {
                    run = false;
                }
                yield return null;
            }
            yield return null;
            tr.Close();
            hide.SetActive(false);
            for (int i = 0; i < spawnUIarr.Length; i++)
            {
                runner.AddUI(spawnUIarr[i]);
            }
            arcade.dialogueFinished = true;
        }

        /// <summary>
        /// Uses unscaled time so portraits keep moving while the game's timescale is 0.
        /// </summary>
        void MoveAllPortraits()
        {
            for (int i = 0; i < portraits.Length; i++)
            {
                float dist = portraitOffsets[i];
                portraits[i].MovePortrait(Time.unscaledDeltaTime, dist);
            }
        }
        void SetPortrait(int index, int portrait)
        {
            // Both the slot index and the path index are range-checked; an invalid pair does
            // nothing.
            if (index > -1 && index < portraits.Length && portrait > -1 && portrait < portraitPaths.Length)
            {
                portraits[index].SetResourceTexture(portraitPaths[portrait]);
            }
        }
        void SetPortraitOffset(int index, float offset, bool snap)
        {
            if (index > -1 && index < portraits.Length)
            {
                portraitOffsets[index] = offsetDist * offset;
                if (snap)
                {
                    portraits[index].MovePortrait(float.PositiveInfinity, portraitOffsets[index]);
                }
            }
        }
        void DeactivatePortrait(int index)
        {
            if(index > -1 && index < portraits.Length)
            {
            }
        }
        void SetPortraitBehaviour(int index, ArcadeDialoguePortrait.PortraitBehaviour behave)
        {
            if (index > -1 && index < portraits.Length)
            {
                portraits[index].behave = behave;
            }
        }

        /// <summary>
        /// Hides the first two portraits and shows the one at playerIndex, so it needs at least two
        /// slots and an index within portraits.
        /// </summary>
        public void SwapTargetAgent(int playerIndex)
        {
            portraits[0].TogglePortrait(false);
            portraits[1].TogglePortrait(false);
            if (playerIndex == 0)
            {
                portraits[playerIndex].TogglePortrait(true);
            }
            else
            {
                portraits[playerIndex].TogglePortrait(true);
            }
        }
    }
}
