/*
 * Language asset whose Code is the asset's own object name, so renaming the asset changes the
 * code. The display name and icon come from serialized fields set in the inspector.
 */
using UnityEngine;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "Language", menuName = "ScriptableObjects/LocalizationLanguage")]
    public class LocalizationLanguage : ScriptableObject
    {
        public string Code
        {
            get
            {
                return base.name;
            }
        }

        public string LangName
        {
            get
            {
                return this._name;
            }
        }

        public Texture2D Icon
        {
            get
            {
                return this._icon;
            }
        }

        [SerializeField]
        private string _name;

        [SerializeField]
        private Texture2D _icon;
    }
}
