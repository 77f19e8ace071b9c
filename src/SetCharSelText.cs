/*
 * At Start, fills the ready and start banners with localized text from SetTextFromKey.SetText,
 * which returns the string for each key.
 */
using TMPro;
using UnityEngine;

public class SetCharSelText : MonoBehaviour
{
    public SetTextFromKey setLocText;
    public TMP_Text readyBannerText;
    public TMP_Text startBannerText;

    void Start()
    {
        readyBannerText.text = setLocText.SetText("charsel_banner_ready");
        startBannerText.text = setLocText.SetText("charsel_banner_start");
    }
}
