/*
 * Holds an inspector-assigned list of screen GameObjects; this class itself does nothing with it.
 */
using System.Collections.Generic;
using UnityEngine;

public class MenuPreload : MonoBehaviour
{
    public List<GameObject> PreloadScreens;
}
