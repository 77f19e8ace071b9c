using Melvorio;
using UnityEngine;

/// <summary>
/// The rules menu's root: holds the mode setup that its value counters edit.
/// </summary>
public class SpawnRules : MonoBehaviour
{
    public GameModeSetup gms;
}
