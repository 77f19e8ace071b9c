/*
 * An IShop with nothing to sell: it reports itself unavailable, treats every key as locked, and
 * answers both purchases and item queries with Jobs already rejected with a "DummyShop" exception.
 */
using Quatevik.Async;
using System;

namespace Melvorio.Unlocks.Impl {
    class DummyShopImpl : IShop
    {
        public bool ShopAvailable {
            get { return false; }
        }

        public void Init(ShopItem[] allItems) {}

        public Job BuyItem(ShopItem item) {
            return Job.Rejected(new Exception("DummyShop"));
        }
        
        public Job<IShopItem[]> GetAvailableItems(ShopItem[] wantedItems) {
            return Job<IShopItem[]>.Rejected(new Exception("DummyShop"));
        }


        public bool IsUnlocked(string key) {
            return false;
        }
    }
}
