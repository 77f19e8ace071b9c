/*
 * Fills each listed text target with its localized string once, when the object wakes.
 */
namespace Melvorio {
using UnityEngine;

using TMP_Text = TMPro.TMP_Text;
 
/// <summary>
/// This scripts sets the text based on the key
/// </summary>
public class SetMenuScreenText : MonoBehaviour {
    [System.Serializable]
    public class ScreenTextObject
    {
        [Localization]
        public string         locKey;
        public TMP_Text       obj;
        public MenuTextContent menuTextContent;
    }
		
    public ScreenTextObject[] screenTexts;

    private void Awake() {
        for (int i = 0;  i < screenTexts.Length;  i++) {
            TMP_Text obj = screenTexts[i].obj;
            MenuTextContent menuTextContent = screenTexts[i].menuTextContent;
            // An entry with neither target is logged and skipped; an entry with both gets the same
            // string in each.
            if (obj == null && menuTextContent == null) {
                Debug.LogError("Missing text object on " + this, this);
                continue;
            }
            string s = Localization.GetText(screenTexts[i].locKey);
            if (obj) {
                obj.text = s;
            }
            if (menuTextContent) {
                menuTextContent.SetString(s);
            }
        }
    }
}
}
