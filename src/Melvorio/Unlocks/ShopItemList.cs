/*
 * A ScriptableObject asset holding the full ShopItem list; Shop.Current loads it from Resources
 * and passes GetItems to the shop's Init.
 */
using UnityEngine;

namespace Melvorio.Unlocks
{
    [CreateAssetMenu(fileName = "ShopItemList", menuName = "ScriptableObjects/Unlocks/ShopItemList")]
    public class ShopItemList : ScriptableObject
    {
        [SerializeField]
        private ShopItem[] _items;

        public ShopItem[] GetItems()
        {
            return _items;
        }
    }
}
