/*
 * Testing pause screen with an instructions panel and a frame-by-frame panel. On the instructions
 * panel, Yes enters frame stepping and holding No for over half a second ends the game. In frame
 * stepping, each Start press runs one game frame and holding Start for over half a second returns
 * to the instructions. Closed reports whether the paused root is hidden, and BlockPauseButton
 * stays true while frame stepping.
 */
using UnityEngine;

namespace Melvorio
{
    public class TestingPause : GamePause
    {
        public GameObject pausedObject;
        public GameObject instructionsObject;
        public GameObject fbfObject;
        private GameInput pauseinput = new GameInput();

        private GameRunner runner;
        private float stopFBFtimer = 0f;
        private float endGameTimer = 0f;

        public override void Prepare(GameRunner gr)
        {
            runner = gr;
        }
        public override void DestroyCleanUp()
        {
            runner = null;
        }
        public override bool Closed()
        {
            return !pausedObject.activeSelf;
        }
        public override bool BlockPauseButton()
        {
            return fbfObject.activeSelf;
        }
        public override void OpenPause(GameRunner gr)
        {
            // Clears buffered input frames on each open, so presses from before the pause are not
            // read by UpdatePause.
            pauseinput.ClearFrames();
            pausedObject.SetActive(true);
            instructionsObject.SetActive(true);
            fbfObject.SetActive(false);
        }
        public override void ClosePause(GameRunner gr)
        {
            pausedObject.SetActive(false);
        }

        public override void UpdatePause(GameRunner gr)
        {
            Controllers.PollMenuWithEverything(ref pauseinput);
            BufferHelp.SlicedBuffer sb = pauseinput.GetBuffer();

            if (instructionsObject.activeSelf)
            {
                if (Controllers.MenuYes(sb))
                {
                    instructionsObject.SetActive(false);
                    fbfObject.SetActive(true);
                    // Both hold timers restart on entry, so a hold must begin fresh on the new
                    // panel.
                    stopFBFtimer = 0f;
                    endGameTimer = 0f;
                    return;
                }
                else
                {
                    if (sb.Length > 0 && sb[0].state.menuNo == GameInputState.btnState.HOLD)
                    {
                        // Assumes 60 calls per second: each held call adds 1/60, so roughly 31
                        // consecutive held calls pass 0.5, and any call without the hold resets
                        // the count.
                        endGameTimer += 1f / 60f;
                    }
                    else
                    {
                        endGameTimer = 0f;
                    }
                    if (endGameTimer > 0.5f)
                    {
                        runner.EndGame(GameRunner.EndMode.Cancel, GameRunner.ErrorMode.None);
                        return;
                    }
                }
            }
            else if (fbfObject.activeSelf)
            {
                if (Controllers.MenuStart(sb))
                {
                    // Each Start press advances exactly one game frame through the runner.
                    gr.RunGameFrame();
                    TimescalePausing.Framestep();
                }
                if (sb.Length > 0 && sb[0].state.menuStart == GameInputState.btnState.HOLD)
                {
                    stopFBFtimer += 1f / 60f;
                }
                else
                {
                    stopFBFtimer = 0f;
                }
                if (stopFBFtimer > 0.5f)
                {
                    // Going back to the instructions leaves pausedObject active, so Closed stays
                    // false and the pause remains open.
                    fbfObject.SetActive(false);
                    instructionsObject.SetActive(true);
                }
            }
        }
    }
}
