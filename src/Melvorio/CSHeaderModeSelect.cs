/*
 * Shows the selected game mode's localized name and its end condition in two text fields, using a
 * different localization key and value for each mode.
 */
using UnityEngine;

namespace Melvorio
{
    public class CSHeaderModeSelect : MonoBehaviour
    {
        [SerializeField]
        private MenuTextContent modeText;
        [SerializeField]
        private MenuTextContent modeDetailText;

        public void Apply(GameModeSetup.ModeConfig mode)
        {
            switch (mode.mode)
            {
                case GameModeSetup.Mode.Stock:
                    modeText.SetLocalizedString("mode_stock");
                    // Each detail format key gets one number that belongs to the mode, such as the
                    // stock limit here.
                    modeDetailText.SetLocalizedString("mode_stock_condition_format", mode.stockLimit);
                    return;
                case GameModeSetup.Mode.Timed:
                    modeText.SetLocalizedString("mode_timed");
                    // Integer division truncates, so 7200 gives 7200 / 60 / 60 = 2 and 10000 also
                    // gives 2.
                    modeDetailText.SetLocalizedString("mode_timed_condition_format", mode.timeFrames / 60 / 60);
                    return;
                case GameModeSetup.Mode.Sports:
                    modeText.SetLocalizedString("mode_sports");
                    modeDetailText.SetLocalizedString("mode_sports_condition_format", mode.sportsScoreLimit);
                    return;
                default:
                    // An unrecognised mode writes only the main text, so the detail field keeps
                    // whatever it showed before.
                    modeText.SetString("INVALIDE MODE");
                    return;
            }
        }
    }
}
