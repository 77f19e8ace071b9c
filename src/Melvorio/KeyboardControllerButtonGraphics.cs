/*
 * When the base lookup finds no prefab for an id, writes the id into a shared label and returns
 * one generic prefab, so lookups always report success.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class KeyboardControllerButtonGraphics : ControllerButtonGraphics
    {
        public GameObject whatever;
        public Text whatevertext;

        public override bool TryGetPrefab(string id, out GameObject prefab)
        {
            if (base.TryGetPrefab(id, out prefab))
            {
                return true;
            }
            else
            {
                whatevertext.text = id;
                prefab = whatever;
                return true;
            }
        }
    }
}
