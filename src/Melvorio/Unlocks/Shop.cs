/*
 * Provides the process-wide IShop and the key-to-item lookup the shop implementations share. On
 * first access, Current builds the shop under a lock: SteamShopImpl when the Steam message pump is
 * initialized, DummyShopImpl otherwise. It then calls Init with the items from the ShopItemList
 * resource. UnlockLookup maps each unlock key to every item that lists it, and asks the owning
 * implementation through IUnlockChecker whether any of those items is owned.
 */
using Quatevik.Async;
using Melvorio.Unlocks.Impl;
using SlapNetwork.Impl.Steam;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio.Unlocks {
    public static class Shop
    {
        private const string MainShopListResource = "Unlocks/AllShopItems";


        private static object shopLock = new object();
        private static IShop shopInstance;
        private static IShop CreateShopForPlatform() {
            if (SteamNetworkMessagePump.Instance.IsInited) {
                return new SteamShopImpl();
            } else {
                return new DummyShopImpl();
            }
        }

        public static IShop Current {
            get {
                lock (shopLock) {
                    if (shopInstance == null) {
                        shopInstance = CreateShopForPlatform();
                        ShopItemList itemList = UnityEngine.Resources.Load<ShopItemList>(MainShopListResource);
                        // Init runs inside the lock before the shop is returned, so no caller
                        // receives a shop that has not been initialized.
                        shopInstance.Init(itemList.GetItems());
                    }
                    return shopInstance;
                }
            }
        }


        public class UnlockLookup {
            private IUnlockChecker checker;
            private Dictionary<string, List<ShopItem>> lookup = new Dictionary<string, System.Collections.Generic.List<ShopItem>>();

            public UnlockLookup(ShopItem[] items, IUnlockChecker checker) {
                this.checker = checker;
                foreach (var item in items) {
                    var unlockKeys = item.GetUnlockKeys();
                    // Items with no unlock keys grant nothing.
                    if (unlockKeys == null)
                        continue;

                    foreach (var unlockKey in unlockKeys) {
                        List<ShopItem> list;
                        if (!lookup.TryGetValue(unlockKey, out list)) {
                            // For example, item A with keys {x, y} and item B with {y} give x→[A]
                            // and y→[A, B]; IsUnlocked("y") is then true if either item is owned.
                            lookup[unlockKey] = list = new List<ShopItem>();
                        }
                        list.Add(item);
                    }
                }
            }

            public bool IsUnlocked(string key) {
                List<ShopItem> items;
                if (lookup.TryGetValue(key, out items)) {
                    foreach (var item in items) {
                        // Stops at the first owned item. Unknown keys return false without calling
                        // the checker.
                        if (checker.CheckUnlocked(item)) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public interface IUnlockChecker {
            bool CheckUnlocked(ShopItem item);
        }
    }
}
