using UnityEngine;

/// <summary>
/// Prefab that carries the stages' UI metadata into the menus; loaded once from Resources
/// "StagesDataPreload", as CharactersDataPreload is for the characters.
/// </summary>
public class StagesDataPreload : MonoBehaviour
{
    public StagesUIMetaData StagesUIMetaData;
}
