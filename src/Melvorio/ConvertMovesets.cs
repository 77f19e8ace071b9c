using UnityEngine;

namespace Melvorio {
    /// <summary>
    /// Holds only text assets in its serialized field.
    /// </summary>
    public class ConvertMovesets : MonoBehaviour {
        public TextAsset[] upgrade;
    }
}
