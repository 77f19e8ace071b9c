/*
 * Connects the shop to Steam DLC. A static table maps shop item names to DLC AppIds, and a reverse
 * table maps AppIds back to names. Init walks the DLCs Steam reports and wraps each one whose
 * AppId and name match a listed ShopItem, titled with Steam's DLC name. It logs warnings for
 * unmatched DLCs and for items left unset. Buying opens the Steam overlay store page. An item
 * counts as unlocked only when its AppId is in the table and Steam reports that DLC as installed.
 */
using Quatevik.Async;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvorio.Unlocks.Impl {
    class SteamShopImpl : IShop, Shop.IUnlockChecker
    {
        private static Dictionary<string, AppId_t> ItemIdLookup = new Dictionary<string, AppId_t>();
        /// <summary>
        /// Field initializers run in text order, so this must stay below ItemIdLookup or it would
        /// receive null. If two names share one AppId, the later name wins.
        /// </summary>
        private static Dictionary<uint, string> AppIdLookup = MakeAppIdLookup(ItemIdLookup);
        private static Dictionary<uint, string> MakeAppIdLookup(Dictionary<string, AppId_t> input) {
            var output = new Dictionary<uint, string>(input.Count);
            foreach (var kv in input) {
                output[kv.Value.m_AppId] = kv.Key;
            }
            return output;
        }

        private Dictionary<string, ShopItemImpl> knownItems = new Dictionary<string, ShopItemImpl>();
        private Shop.UnlockLookup unlocks;

        public bool ShopAvailable {
            get { return true; }
        }

        public void Init(ShopItem[] allItems)
        {
            unlocks = new Shop.UnlockLookup(allItems, this);

            // Name-to-item map used to match DLC names; if item names repeat, the last item is
            // kept.
            var lookup = new Dictionary<string, ShopItem>();
            foreach (var item in allItems) {
                lookup[ item.name ] = item;
            }

            int cnt = SteamApps.GetDLCCount();
            AppId_t appid;
            bool available;
            string aname;
            for (int i = 0; i < cnt; ++i) {
                // 256 is the buffer size for the DLC name. Any DLC whose available flag is false
                // is skipped.
                if (SteamApps.BGetDLCDataByIndex(i, out appid, out available, out aname, 256) && available) {
                    string name;
                    if (AppIdLookup.TryGetValue(appid.m_AppId, out name)) {
                        ShopItem item;
                        if (lookup.TryGetValue(name, out item)) {
                            knownItems[ name ] = new ShopItemImpl(item, this, aname, appid);
                        } else {
                            UnityEngine.Debug.LogWarning("Unknown ShopItem " + name);
                        }
                    } else {
                        UnityEngine.Debug.LogWarning("DLC " + aname + " is not registered in SteamShopImpl");
                    }
                }
            }

            // Items missing from knownItems are left out of GetAvailableItems and rejected by
            // BuyItem.
            foreach (var item in allItems) {
                if (!knownItems.ContainsKey(item.name)) {
                    UnityEngine.Debug.LogWarning("ShopItem " + item.name + " not set up in SteamShopImpl and is unavailable");
                }
            }
        }

        public Job BuyItem(ShopItem item) {
            ShopItemImpl shopItem;
            if (knownItems.TryGetValue(item.name, out shopItem)) {
                return shopItem.Buy();
            } else {
                return Job.Rejected(new Exception("Item not found in SteamShopImpl: " + item.name));
            }
        }

        public Job<IShopItem[]> GetAvailableItems(ShopItem[] wantedItems) {
            var ret = new List<IShopItem>();
            for (int i = 0; i < wantedItems.Length; ++i) {
                ShopItemImpl impl;
                if (knownItems.TryGetValue(wantedItems[i].name, out impl)) {
                    ret.Add(impl);
                }
            }
            // Items not matched in Init are dropped without a warning, so the result can be
            // shorter than wantedItems and its indexes need not line up with it.
            return Job.Resolved(ret.ToArray());
        }

        public bool IsUnlocked(string key) {
            return unlocks.IsUnlocked(key);
        }

        bool Shop.IUnlockChecker.CheckUnlocked(ShopItem item) {
            AppId_t value;
            // Ownership is asked of Steam on every call instead of being cached.
            return ItemIdLookup.TryGetValue(item.name, out value) && SteamApps.BIsDlcInstalled(value);
        }




        class ShopItemImpl : IShopItem
        {
            private AppId_t appId;

            public ShopItemImpl(ShopItem item, SteamShopImpl shop, string name, AppId_t appId) {
                this.appId = appId;

                var info = item.ItemInfo;
                info.name = name;
                ItemInfo = info;
            }

            public ShopItem.Info ItemInfo { get; private set; }

            public Job Buy() {
                // Resolves right after asking Steam to open the store overlay; it neither waits
                // for nor confirms a purchase.
                SteamFriends.ActivateGameOverlayToStore(appId, EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
                return Job.Resolved();
            }
        }
    }
}
