/*
 * Asset holding the credits content that CreditsScreen lays out in this order: start logos,
 * companies with their member entries, special-thanks entries and one end logo.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "CreditsMetaData", menuName = "ScriptableObjects/CreditsMetaData", order = 1001)]
public class CreditsMetaData : ScriptableObject
{
    public Sprite[] startLogos;
    public Company[] credits;
    public Credits[] specialThanks;
    public Sprite endLogo;

    [System.Serializable]
    public class Company
    {
        public string name;
        public string role;
        public Credits[] credits;
    }

    [System.Serializable]
    public class Credits
    {
        public string name;
        public string role;
    }
}
