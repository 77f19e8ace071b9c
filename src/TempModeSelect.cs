/*
 * A menu action that shows and edits the game mode settings held by the parent GameStartScript's
 * mode setup. Start loads the current mode and its limit into activeMode and the two texts.
 * ToggleMode acts on the buttonPressed string: it cycles the mode or steps the current mode's
 * limit, writes the result to modeCfg, refreshes the texts and stores the limit in the shared menu
 * state. Any other buttonPressed value only reapplies the current mode.
 */
using UnityEngine;
using TMPro;
using Melvorio;

public class TempModeSelect : MenuAction
{
    public string[] modes;
    public int activeMode;
    public int activeModeDetail;

    public TMP_Text modeText;
    public TMP_Text modeDetailText;
    public MenuSharedState shared;
    public GameModeSetup modeSetup;
    public string buttonPressed;
    public SetTextFromKey keyText;

    /// <summary>
    /// Shared state and mode setup are found in parent objects here, so ToggleMode depends on Start
    /// having run. Any mode other than Stock or Timed is shown as sports, with activeMode 2.
    /// </summary>
    void Start ()
    {
        activeMode = 0;
        shared = GetComponentInParent<MenuSystem>().sharedState;
        modeSetup = GetComponentInParent<GameStartScript>().modesetup;

        if (modeSetup.modeCfg.mode == GameModeSetup.Mode.Stock)
        {
            activeMode = 0;
            modeText.text = keyText.SetText("mode_stock");
            modeDetailText.text = modeSetup.modeCfg.stockLimit.ToString() + " " + keyText.SetText("mode_stock_condition");
        }
        else if (modeSetup.modeCfg.mode == GameModeSetup.Mode.Timed)
        {
            activeMode = 1;
            modeText.text = keyText.SetText("mode_timed");
            // Frames are shown as whole minutes by integer division, e.g. 10800 frames shows 3 and
            // 5400 shows 1.
            modeDetailText.text = (modeSetup.modeCfg.timeFrames / 3600).ToString() + " " + keyText.SetText("mode_timed_condition");
        }
        else
        {
            activeMode = 2;
            modeText.text = keyText.SetText("mode_sports");
            modeDetailText.text = modeSetup.modeCfg.sportsScoreLimit.ToString() + " " + keyText.SetText("mode_sports_condition");
        }
	}

    //Cycle through the modes
    public void ToggleMode()
    {
        // mode_right and mode_left change activeMode. mode_detail_right and mode_detail_left leave
        // it alone and step the limit of the current mode in the branches below.
        if (buttonPressed == "mode_right")
        {
            activeMode++;
        }
        else if (buttonPressed == "mode_left")
        {
            activeMode--;
        }

        // The three modes form a ring: right from 2 goes to 0, and left from 0 goes to 2.
        if (activeMode == 3)
        {
            activeMode = 0;
        }
        else if (activeMode == -1)
        {
            activeMode = 2;
        }

        // Selecting a mode also writes it into modeCfg, so cycling alone changes the game mode
        // even when no limit is stepped.
        if (activeMode == 0)
        {
            modeSetup.modeCfg.mode = GameModeSetup.Mode.Stock;
            modeText.text = keyText.SetText("mode_stock");

            // The stock limit wraps within 1..99: 99 plus one becomes 1, and 1 minus one becomes
            // 99.
            if (buttonPressed == "mode_detail_right")
            {
                modeSetup.modeCfg.stockLimit = modeSetup.modeCfg.stockLimit + 1;
                if (modeSetup.modeCfg.stockLimit > 99)
                {
                    modeSetup.modeCfg.stockLimit = 1;
                }
            }
            else if (buttonPressed == "mode_detail_left")
            {
                modeSetup.modeCfg.stockLimit = modeSetup.modeCfg.stockLimit - 1;
                if (modeSetup.modeCfg.stockLimit < 1)
                {
                    modeSetup.modeCfg.stockLimit = 99;
                }
            }
            modeDetailText.text = modeSetup.modeCfg.stockLimit.ToString() + " " + keyText.SetText("mode_stock_condition");
            shared.StoreModeDetail(modeSetup.modeCfg.stockLimit);
        }
        else if (activeMode == 1)
        {
            modeSetup.modeCfg.mode = GameModeSetup.Mode.Timed;
            modeText.text = keyText.SetText("mode_timed");

            if (buttonPressed == "mode_detail_right")
            {
                modeSetup.modeCfg.timeFrames = modeSetup.modeCfg.timeFrames + 3600; //add one minute
                // The time limit is kept to 1..99 whole minutes. Going past 99 wraps to 3600
                // frames, and falling under one minute wraps to 356400 frames, which is 99 × 3600.
                if (modeSetup.modeCfg.timeFrames / 3600 > 99)
                {
                    modeSetup.modeCfg.timeFrames = 3600; //reset to 1 minute
                }
            }
            else if (buttonPressed == "mode_detail_left")
            {
                modeSetup.modeCfg.timeFrames = modeSetup.modeCfg.timeFrames - 3600;
                if (modeSetup.modeCfg.timeFrames / 3600 < 1)
                {
                    modeSetup.modeCfg.timeFrames = 356400;
                }
            }
            modeDetailText.text = (modeSetup.modeCfg.timeFrames / 3600).ToString() + " " + keyText.SetText("mode_timed_condition");
            // The stored detail is the mode's raw value, so for timed mode it is in frames, not
            // minutes.
            shared.StoreModeDetail(modeSetup.modeCfg.timeFrames);
        }
        else if (activeMode == 2)
        {
            modeSetup.modeCfg.mode = GameModeSetup.Mode.Sports;
            modeText.text = keyText.SetText("mode_sports");

            if (buttonPressed == "mode_detail_right")
            {
                // The sports score limit wraps within 1..99 the same way as the stock limit.
                modeSetup.modeCfg.sportsScoreLimit = modeSetup.modeCfg.sportsScoreLimit + 1;
                if (modeSetup.modeCfg.sportsScoreLimit > 99)
                {
                    modeSetup.modeCfg.sportsScoreLimit = 1;
                }
            }
            else if (buttonPressed == "mode_detail_left")
            {
                modeSetup.modeCfg.sportsScoreLimit = modeSetup.modeCfg.sportsScoreLimit - 1;
                if (modeSetup.modeCfg.sportsScoreLimit < 1)
                {
                    modeSetup.modeCfg.sportsScoreLimit = 99;
                }
            }
            modeDetailText.text = modeSetup.modeCfg.sportsScoreLimit.ToString() + " " + keyText.SetText("mode_sports_condition");
            shared.StoreModeDetail(modeSetup.modeCfg.sportsScoreLimit);
        }
    }
}
