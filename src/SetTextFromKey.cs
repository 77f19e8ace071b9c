/*
 * Looks up the passed key with Localization.GetText and returns the text without assigning it
 * anywhere.
 */
using Melvorio;
using UnityEngine;

public class SetTextFromKey : MonoBehaviour
{
    public string locKey;

    public string SetText(string locKey)
    {
        return Localization.GetText(locKey);
    }
}
