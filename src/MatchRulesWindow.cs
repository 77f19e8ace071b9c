/*
 * Fills a rules panel from a match's rules: a mode line, then one labelled line per rule relevant
 * to that mode. SetupRules first hides every rule line and then reactivates only those the mode's
 * switch case names, each written as its localized label, a colon and the value. Lines not named
 * by the case stay hidden.
 */
using UnityEngine;
using Melvorio;

public class MatchRulesWindow : MonoBehaviour
{
    [SerializeField]
    private MenuTextContent modeText;
    [SerializeField]
    private MenuTextContent maxPlayersText;
    [SerializeField]
    private MenuTextContent spectatorsText;
    [SerializeField]
    private MenuTextContent stocksText;
    [SerializeField]
    private MenuTextContent pointsText;
    [SerializeField]
    private MenuTextContent ballTypeText;
    [SerializeField]
    private MenuTextContent timeText;
    [SerializeField]
    private MenuTextContent teamsText;
    [SerializeField]
    private MenuTextContent criticalKOText;
    [SerializeField]
    private MenuTextContent friendlyFireText;

    // A minute has 60*60 frames.
    private const int minute = 60 * 60;

    public void Initialize(OnlineLobby.MatchRules matchRules)
    {
        SetupModeText(matchRules);
        SetupRules(matchRules);
    }

    private void SetupRules(OnlineLobby.MatchRules matchRules)
    {
        // Turn off all rules by default.
        ToggleAllRules(false);

        // General rules setup values.
        GameModeSetup.Mode rulesMode = matchRules.mode.mode;
        string playersNum = matchRules.players.ToString();
        string stocksNum = matchRules.mode.stockLimit.ToString();
        // Integer division drops partial minutes, so 9000 frames gives 2 followed by the timed
        // condition text; zero frames is replaced by the off text below.
        string timeNum = (matchRules.mode.timeFrames / minute) + " " + Localization.GetText("mode_timed_condition");
        if (matchRules.mode.timeFrames == 0)
            timeNum = Localization.GetText("menu_off");
        string teams = TranslateBool(matchRules.mode.teams);
        string criticalKO = TranslateBool(matchRules.mode.criticalKOs);
        string friendlyFire = TranslateBool(matchRules.mode.friendlyFire);

        // Sports rules setup values.
        string pointsNum = matchRules.mode.sportsScoreLimit.ToString();
        // The key ends in the ball type's integer value, so a value of 1 reads the key
        // rules_ball_type_1.
        string ballType = Localization.GetText("rules_ball_type_" + ((int)matchRules.mode.sportsBallType));

        // General rules.
        SetupRule(maxPlayersText, playersNum);

        // Stock shows stocks, time, teams, critical KO and friendly fire; Timed shows the same
        // without stocks; Sports shows points, ball type, time and critical KO; any other mode
        // shows only the max players line set above.
        switch (rulesMode)
        {
            case GameModeSetup.Mode.Stock:
                SetupRule(stocksText, stocksNum);
                SetupRule(timeText, timeNum);
                SetupRule(teamsText, teams);
                SetupRule(criticalKOText, criticalKO);
                SetupRule(friendlyFireText, friendlyFire);
                break;
            case GameModeSetup.Mode.Timed:
                SetupRule(timeText, timeNum);
                SetupRule(teamsText, teams);
                SetupRule(criticalKOText, criticalKO);
                SetupRule(friendlyFireText, friendlyFire);
                break;
            case GameModeSetup.Mode.Sports:
                SetupRule(pointsText, pointsNum);
                SetupRule(ballTypeText, ballType);
                SetupRule(timeText, timeNum);
                SetupRule(criticalKOText, criticalKO);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Maps true to the localized on text and false to the off text.
    /// </summary>
    private string TranslateBool(bool boolean)
    {
        string teams = "";

        if (boolean)
            teams = Localization.GetText("menu_on");
        else
            teams = Localization.GetText("menu_off");

        return teams;
    }

    private void SetupRule(MenuTextContent rule, string value)
    {
        rule.gameObject.SetActive(true);

        // The label comes from the first screen text entry of a SetMenuScreenText on the same
        // object, so each rule object needs that component with at least one entry.
        string ruleText = Localization.GetText(rule.GetComponent<SetMenuScreenText>().screenTexts[0].locKey);
        rule._tmpText.text = ruleText + ": " + value;
    }

    private void ToggleAllRules(bool on)
    {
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

    private void SetupModeText(OnlineLobby.MatchRules matchRules)
    {
        GameModeSetup.Mode mode = matchRules.mode.mode;
        // The key is "mode_" plus the lowercased enum name, so Mode.Stock reads mode_stock.
        string gameplayMode = Localization.GetText("mode_" + mode.ToString().ToLowerInvariant());

        // Don't set it as inactive to prevent the flow from causing any problems.
        if (modeText != null)
            modeText.SetLocalizedString("rules_mode_format", gameplayMode);
    }
}
