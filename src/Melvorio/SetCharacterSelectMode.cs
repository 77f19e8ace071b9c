/*
 * Sets the header text and shows the object group for one character select mode. SetModeObjects
 * only turns objects on, so groups of other modes keep whatever state they already had. Only the
 * Online Quickplay mode also shows the lobby match info, read from the shared menu state.
 */
namespace Melvorio {
using UnityEngine;


using TextAsset = UnityEngine.TextAsset;
using TMP_InputField = TMPro.TMP_InputField;
using TMP_Text = TMPro.TMP_Text;

/* Attach to the Character Select menu object, when that is activated.
 * It configures the menu for some specific purpose, such as Online Battle, Local Battle, Arcade, Training. */
public class SetCharacterSelectMode : MonoBehaviour {
    
    [SerializeField]
    private TMP_Text headerText;

    [SerializeField]
    private GameObject[] playerSlots;
    [SerializeField]
    private GameObject[] localBattleObjects;
    [SerializeField]
    private GameObject[] arcadeBattleObjects;
    [SerializeField]
    private GameObject[] onlineCompObjects;
    [SerializeField]
    private GameObject[] onlineLobbyObjects;
    [SerializeField]
    private GameObject[] onlineQuickObjects;
    [SerializeField]
    private GameObject[] trainingObjects;
    [SerializeField]
    private OnlineMatchInfo onlineMatchInfo;

    private void SetHeader(string str)
    {
        // The string is a localization key, not display text.
        headerText.text = Localization.GetText(str);
    }

    private void ShowMatchInfo(MenuSharedState state)
    {
        // Match info appears only when the shared state holds lobby match data under this key;
        // otherwise it is hidden.
        OnlineLobbyContent.MatchData matchData = state.GetData<OnlineLobbyContent.MatchData>("online_lobbymatchdata");
        if (matchData != null) {
            onlineMatchInfo.gameObject.SetActive(true);
            onlineMatchInfo.Apply(matchData.lobby, matchData.match);
        } else {
            onlineMatchInfo.gameObject.SetActive(false);
        }
    }

    private static void Activate(GameObject obj, bool active)
    {
        // An unassigned array entry is logged instead of throwing, so the rest of the group still
        // gets shown.
        if (obj != null) {
            obj.SetActive(active);
        } else {
            Debug.LogWarning("Trying to activate unassigned gameobject");
        }
    }

    public void SetModeObjects(CharacterSelectScreen.Mode currentMode, MenuSharedState menuShared)
    {
        // Any mode not listed here changes neither the header nor any objects.
        switch (currentMode) {
        case CharacterSelectScreen.Mode.LocalBattle:
            SetHeader("local_battle");
            for (int i = 0;  i < localBattleObjects.Length;  i++) {
                Activate(localBattleObjects[i], true);
            }
            break;
        case CharacterSelectScreen.Mode.ArcadeBattle:
            SetHeader("menu_header_arcade");
            for (int i = 0;  i < arcadeBattleObjects.Length;  i++) {
                Activate(arcadeBattleObjects[i], true);
            }
            break;
        case CharacterSelectScreen.Mode.OnlineQuickplay:
            SetHeader("online_quick");
            for (int i = 0;  i < onlineQuickObjects.Length;  i++) {
                Activate(onlineQuickObjects[i], true);
            }
            ShowMatchInfo(menuShared);
            break;
        case CharacterSelectScreen.Mode.OnlineCompetitive:
            SetHeader("online_competitive");
            for (int i = 0;  i < onlineCompObjects.Length;  i++) {
                Activate(onlineCompObjects[i], true);
            }
            break;
        case CharacterSelectScreen.Mode.OnlineLobby:
            SetHeader("online_lobbies");
            for (int i = 0;  i < onlineLobbyObjects.Length;  i++) {
                Activate(onlineLobbyObjects[i], true);
            }
            break;
        case CharacterSelectScreen.Mode.Training:
            SetHeader("mode_training");
            for (int i = 0;  i < trainingObjects.Length;  i++) {
                Activate(trainingObjects[i], true);
            }
            break;
        }
        
        int activeSlots = 0;
        for (int i = 0;  i < playerSlots.Length;  i++) {
            // activeSelf reads the slot's own flag, so a slot counts even when a parent is
            // inactive.
            if (playerSlots[i].activeSelf) {
                activeSlots++;
            }
        }
    }
}
}
