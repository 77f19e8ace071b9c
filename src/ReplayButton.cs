/*
 * Builds one entry of the replay list from the replay name and save header that ReplaysScreen
 * holds at a given index. Initialize stores the index and the screen, then reads the name and
 * header. From them it takes the mode, the date parsed from the name, the stage and the characters
 * of active players. It then fills the texts, the stage render and one portrait per active
 * character, and binds pressing to ReplaysScreen.OnPressedReplayButton.
 */
using Melvorio;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class ReplayButton : MonoBehaviour {

    #region Variables and Initialization
    #region Serialized
    [SerializeField] private TextMeshProUGUI modeText;
    [SerializeField] private TextMeshProUGUI dateText;
    [SerializeField] private RenderVisualizer stageRenderVisualizer;
    [SerializeField] private Transform characterPortraitsParent;
    [SerializeField] private ReplayCharacterPortrait replayCharacterPortraitPrefab;
    [SerializeField] private MenuActionFunc onPressed;
    #endregion
    #region Hidden
    /// <summary>
    /// Index into both ReplaysScreen.ReplayNames and ReplayHeaders; it also picks the file that
    /// ReplaysScreen loads when this button is played.
    /// </summary>
    [HideInInspector] public int ReplayIndex = 0;
    [HideInInspector] public GameModeSetup.Mode Mode;
    [HideInInspector] public DateTime DateTime;
    [HideInInspector] public StageMetaData StageMetaData;
    [HideInInspector] public string ReplayName;
    /// <summary>
    /// Holds all four header slots, active or not, in player order 0 to 3.
    /// </summary>
    [HideInInspector] public List<ReplayData.PlayerSetup> PlayerSetupsList = new List<ReplayData.PlayerSetup>();
    #endregion

    private List<CharacterMetaData> charactersMetaDataList = new List<CharacterMetaData>();
    private ReplaysScreen replaysScreen;
    private ReplayData.ReplaySaveHeader replayHeader;

    /// <summary>
    /// The screen must already hold names and headers up to replayIndex. InitializeReplayData reads
    /// both lists at that index before SetupButton uses the results.
    /// </summary>
    public void Initialize(int replayIndex, ReplaysScreen replaysScreen) {
        ReplayIndex = replayIndex;
        this.replaysScreen = replaysScreen;
        InitializeReplayData();
        SetupButton();
    }

    private void SetupButton() {
        modeText.text = GameModeSetup.GetModeLocalizedName(Mode);
        // '/' becomes the culture's date separator, and hh with tt gives a 12-hour clock, so 20:55
        // shows as 08:55 with the afternoon designator.
        dateText.text = DateTime.ToString("yyyy/MM/dd hh:mm tt");
        stageRenderVisualizer.ShowStage(StageMetaData, false);
        CreateCharacterPortraits();

        onPressed.Func = _ => replaysScreen.OnPressedReplayButton(this);
    }

    private void CreateCharacterPortraits() {
        foreach(CharacterMetaData characterMetaData in charactersMetaDataList) {
            CreateCharacterPortrait(characterMetaData);
        }
    }

    private void CreateCharacterPortrait(CharacterMetaData characterMetaData) {
        // The portrait is parented without keeping its world position, then zeroed locally so it
        // sits at its parent's origin.
        ReplayCharacterPortrait replayCharacterPortrait = Instantiate(replayCharacterPortraitPrefab, characterPortraitsParent, false);
        replayCharacterPortrait.transform.localPosition = Vector3.zero;
        replayCharacterPortrait.Initialize(characterMetaData);
    }

    private void InitializeReplayData() {
        ReplayName = replaysScreen.ReplayNames[ReplayIndex];
        replayHeader = replaysScreen.ReplayHeaders[ReplayIndex];

        Mode = replayHeader.Mode.mode;
        DateTime = ReplayNameToDateTime(ReplayName);
        StageMetaData = replaysScreen.GameMetaData.GetStageById(replayHeader.stage.StageID);
        InitializeCharactersMetaDataList();
    }

    private void InitializeCharactersMetaDataList() {
        PlayerSetupsList.Add(replayHeader.player0);
        PlayerSetupsList.Add(replayHeader.player1);
        PlayerSetupsList.Add(replayHeader.player2);
        PlayerSetupsList.Add(replayHeader.player3);
        foreach(ReplayData.PlayerSetup setup in PlayerSetupsList) {
            if(setup.active) {
                charactersMetaDataList.Add(replaysScreen.GameMetaData.GetCharacterById(setup.CharacterID));
            }
        }
    }
    #endregion

    /// <summary>
    /// Drops ".replay", splits on '_' and normally reads the last two parts as date and time. When
    /// the first character is in TimeController.numbers, the first two parts are used instead. A
    /// name with fewer than two parts gives the current time.
    /// </summary>
    private DateTime ReplayNameToDateTime(string replayName) {
        replayName = replayName.Replace(".replay", "");
        string[] split = replayName.Split('_');
        if (split.Length < 2)
            return System.DateTime.Now;

        string _date = split[split.Length - 2]; //"21-8-11"
        string _time = split[split.Length - 1]; //"20-55-20"

        string first = replayName[0].ToString();
        if (TimeController.numbers.Contains(first))
        {
            _date = split[0];
            _time = split[1];
        }

        string[] splitDate = _date.Split('-'); //"21" "8" "11"
        // Each part falls back when it is missing or not a number: year 2021, every other part 1.
        // For "x_21-8-11_20-55-20" the year is "20"+"21" = 2021, giving 2021-08-11 20:55:20.
        int y = 2021;
        if (splitDate.Length >= 1 && int.TryParse("20" + splitDate[0], out int _y))
            y = _y;
        int m = 1;
        if (splitDate.Length >= 2 && int.TryParse(splitDate[1], out int _m))
            m = _m;
        int d = 1;
        if (splitDate.Length >= 3 && int.TryParse(splitDate[2], out int _d))
            d = _d;

        string[] splitTime = _time.Split('-'); //"20" "55" "20"
        int h = 1;
        if (splitTime.Length >= 1 && int.TryParse(splitTime[0], out int _h))
            h = _h;
        int mn = 1;
        if (splitTime.Length >= 2 && int.TryParse(splitTime[1], out int _mn))
            mn = _mn;
        int s = 1;
        if (splitTime.Length >= 3 && int.TryParse(splitTime[2], out int _s))
            s = _s;

        // Parsed values outside DateTime's ranges, such as month 13, make this constructor throw.
        return new DateTime(y, m, d, h, mn, s);
    }

}
