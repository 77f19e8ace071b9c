/*
 * Fills a panel of match-rule rows from a lobby's MatchRules. Apply first sets the mode title,
 * then hides every rule row and re-enables only the rows the current mode uses. Each row is
 * written as its localized label, a colon and the value. The player count appears for every mode;
 * Stock, Timed and Sports add their own rows, and any other mode shows the player count alone.
 */
using System.Text;
using UnityEngine;

namespace Melvorio {
    public class OnlineRulesInfo : MonoBehaviour {
        [SerializeField]
        MenuTextContent modeText;

        [SerializeField]
        MenuTextContent maxPlayersText;

        [SerializeField]
        MenuTextContent spectatorsText;

        [SerializeField]
        MenuTextContent stocksText;

        [SerializeField]
        MenuTextContent pointsText;

        [SerializeField]
        MenuTextContent ballTypeText;

        [SerializeField]
        MenuTextContent timeText;

        [SerializeField]
        MenuTextContent teamsText;

        [SerializeField]
        MenuTextContent criticalKOText;

        [SerializeField]
        MenuTextContent friendlyFireText;

        /// <summary>
        /// Frames per minute; dividing timeFrames by it gives whole minutes.
        /// </summary>
        const int minute = 3600;

        private static void AppendFormatLine(StringBuilder builder, string format, object data) {
            builder.AppendFormat(format, data);
            builder.AppendLine();
        }

        /// <summary>
        /// Looks up the localized format string and appends it, filled with data, as one line.
        /// </summary>
        private static void AppendFormatLoc(StringBuilder builder, string locFormat, object data) {
            AppendFormatLine(builder, Localization.GetText(locFormat), data);
        }

        private static void AppendLoc(StringBuilder builder, string loc) {
            builder.AppendLine(Localization.GetText(loc));
        }

        public void Apply(OnlineLobby.MatchRules matchRules) {
            SetupModeText(matchRules);
            SetupRules(matchRules);
        }

        void SetupRules(OnlineLobby.MatchRules matchRules) {
            // Hiding everything first keeps rows from an earlier Apply from showing when the mode
            // changes.
            ToggleAllRules(false);

            GameModeSetup.Mode mode = matchRules.mode.mode;
            string players = matchRules.players.ToString();
            string spectators = matchRules.spectators.ToString();
            string stocks = matchRules.mode.stockLimit.ToString();
            // Integer division truncates: 10800 frames gives 3 and 5400 gives 1.
            string time = matchRules.mode.timeFrames / minute + " " + Localization.GetText("mode_timed_condition");
            // A zero time limit reads as the "off" text instead of "0".
            if (matchRules.mode.timeFrames == 0) {
                time = Localization.GetText("menu_off");
            }
            string teams = TranslateBool(matchRules.mode.teams);
            string criticalKO = TranslateBool(matchRules.mode.criticalKOs);
            string friendlyFire = TranslateBool(matchRules.mode.friendlyFire);
            string points = matchRules.mode.sportsScoreLimit.ToString();
            // The localization key uses the enum's numeric value, so value 2 gives
            // "rules_ball_type_2".
            string ballType = Localization.GetText("rules_ball_type_" + ((int)matchRules.mode.sportsBallType).ToString());

            // Always show
            SetupRule(maxPlayersText, players);

            // Now determine which rules to show depending on the mode
            switch (mode) {
                case GameModeSetup.Mode.Stock:
                    SetupRule(stocksText, stocks);
                    SetupRule(timeText, time);
                    SetupRule(teamsText, teams);
                    SetupRule(criticalKOText, criticalKO);
                    SetupRule(friendlyFireText, friendlyFire);
                    break;
                case GameModeSetup.Mode.Timed:
                    SetupRule(timeText, time);
                    SetupRule(teamsText, teams);
                    SetupRule(criticalKOText, criticalKO);
                    SetupRule(friendlyFireText, friendlyFire);
                    break;
                case GameModeSetup.Mode.Sports:
                    SetupRule(pointsText, points);
                    SetupRule(ballTypeText, ballType);
                    SetupRule(timeText, time);
                    SetupRule(criticalKOText, criticalKO);
                    break;
            }
        }

        string TranslateBool(bool boolean) {
            string line = "";
            if (boolean) {
                line = Localization.GetText("menu_on");
            } else {
                line = Localization.GetText("menu_off");
            }
            return line;
        }

        void SetupRule(MenuTextContent rule, string value) {
            // The label comes from the first entry of the row's SetMenuScreenText component, so
            // each rule row needs that component with at least one entry. The text is then written
            // straight to the TMP text.
            var curLocKey = rule.GetComponent<SetMenuScreenText>().screenTexts[0].locKey;
            var ruleText = Localization.GetText(curLocKey);
            rule._tmpText.text = ruleText + ": " + value;
            rule.gameObject.SetActive(true);
        }

        void ToggleAllRules(bool on) {
            // All nine rows must be assigned, because each is dereferenced here.
            maxPlayersText.gameObject.SetActive(on);
            spectatorsText.gameObject.SetActive(on);
            stocksText.gameObject.SetActive(on);
            pointsText.gameObject.SetActive(on);
            ballTypeText.gameObject.SetActive(on);
            timeText.gameObject.SetActive(on);
            teamsText.gameObject.SetActive(on);
            criticalKOText.gameObject.SetActive(on);
            friendlyFireText.gameObject.SetActive(on);
        }

        void SetupModeText(OnlineLobby.MatchRules matchRules) {
            GameModeSetup.Mode mode = matchRules.mode.mode;
            // The key is "mode_" plus the lowercase enum name, so Stock gives "mode_stock".
            string modeStr = Localization.GetText("mode_" + mode.ToString().ToLowerInvariant());
            if (modeText != null) {
                // modeText is optional; the rule rows are not.
                modeText.SetLocalizedString("rules_mode_format", modeStr);
            }
        }
    }
}
