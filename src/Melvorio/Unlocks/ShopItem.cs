/*
 * A ScriptableObject asset describing one purchasable item: the unlock keys it grants, plus
 * display info that shops copy and adjust (name, price, image path and a default-unlock flag).
 */
using System;
using UnityEngine;

namespace Melvorio.Unlocks
{
    [CreateAssetMenu(fileName = "ShopItem", menuName = "ScriptableObjects/Unlocks/ShopItem")]
    public class ShopItem : ScriptableObject
    {
        [SerializeField]
        private string[] _unlockKeys;

        [SerializeField]
        private Info _itemInfo;

        public string[] GetUnlockKeys()
        {
            // Returns the serialized array itself, not a copy.
            return _unlockKeys;
        }

        public Info ItemInfo
        {
            get { return _itemInfo; }
        }

        [Serializable]
        public struct Info {
            public string name;
            public string price;
            public string imagePath;
            public bool defaultUnlock;
        }
    }
}
