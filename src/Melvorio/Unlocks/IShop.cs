/*
 * Init takes every ShopItem, GetAvailableItems turns wanted ShopItems into IShopItem results
 * through a Job, BuyItem acts on one item, and IsUnlocked checks a string key.
 */
using Quatevik.Async;

 

namespace Melvorio.Unlocks

{
    public interface IShop

    {

        bool ShopAvailable

        {

            get;

        }

        void Init(ShopItem[] allItems);



        Job<IShopItem[]> GetAvailableItems(ShopItem[] wantedItems);



        Job BuyItem(ShopItem item);



        bool IsUnlocked(string key);

    }

}
