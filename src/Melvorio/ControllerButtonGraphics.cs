/*
 * Maps button id strings to graphics prefabs assigned in the Unity inspector.
 */
using UnityEngine;

namespace Melvorio
{
    public class ControllerButtonGraphics : MonoBehaviour
    {
        [System.Serializable]
        public class Button
        {
            public string id;
            public GameObject graphicsPrefab;
        }
        public Button[] buttons;
        public virtual bool TryGetPrefab(string id, out GameObject prefab)
        {
            // Scans in order and the first entry with a matching id wins, so later duplicates are
            // never reached; no match yields null and false.
            for (int i = 0; i < buttons.Length; ++i)
            {
                if (buttons[i].id == id)
                {
                    prefab = buttons[i].graphicsPrefab;
                    return true;
                }
            }
            prefab = null; return false;
        }
    }
}
