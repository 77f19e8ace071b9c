/*
 * Simulates a store by recording bought item names in a file through IFilesystem. The constructor
 * loads that file, and Init builds an UnlockLookup over all items with this class as its checker.
 * Buying through a ShopItemImpl stores the item's name with the value "1" and saves at once.
 * IsUnlocked resolves a key to the items that grant it, then asks CheckUnlocked whether any of
 * their names were bought.
 */
using FileSystem;
using Quatevik.Async;
using System.Collections.Generic;
using System.IO;

namespace Melvorio.Unlocks.Impl {
    class MockShopImpl : IShop, Shop.IUnlockChecker
    {
        private Dictionary<string, string> boughtItems = new Dictionary<string, string>();

        private FileSystem.IFilesystem fs;
        private string filename;

        private Shop.UnlockLookup unlocks;

        public MockShopImpl(FileSystem.IFilesystem fs, string filename = "mockshop.dat") {
            this.fs = fs;
            this.filename = filename;

            Load();
        }

        private void Load() {
            // Clearing first makes a reload replace the entries instead of merging them.
            boughtItems.Clear();
            using (var memStream = new MemoryStream(fs.ReadFileBytes(filename)))
            {
                using (var reader = new BinaryReader(memStream))
                {
                    // The layout is an Int32 count followed by that many pairs of length-prefixed
                    // strings. For example, one bought item gives a count of 1, then its name,
                    // then "1".
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; ++i)
                    {
                        var key = reader.ReadString();
                        var value = reader.ReadString();
                        boughtItems[key] = value;
                    }
                }
            }
        }

        private void Save()
        {
            using (var memStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memStream))
                {
                    writer.Write(boughtItems.Count);
                    foreach (var kv in boughtItems)
                    {
                        writer.Write(kv.Key);
                        writer.Write(kv.Value);
                    }
                    fs.WriteFileBytes(filename, memStream.ToArray());
                }
            }
        }

        private void Unlock(ShopItem item) {
            // Only the presence of the key matters to CheckUnlocked; the "1" value is never read.
            boughtItems[item.name] = "1";
            Save();
        }

        public bool ShopAvailable {
            get { return true; }
        }


        public void Init(ShopItem[] allItems) {
            unlocks = new Shop.UnlockLookup(allItems, this);
        }

        public Job BuyItem(ShopItem item) {
            var impl = new ShopItemImpl(item, this);
            return impl.Buy();
        }

        
        public Job<IShopItem[]> GetAvailableItems(ShopItem[] wantedItems) {
            IShopItem[] items = new IShopItem[wantedItems.Length];
            for (int i = 0; i < wantedItems.Length; ++i) {
                items[i] = new ShopItemImpl(wantedItems[i], this);
            }
            return Job.Resolved(items);
        }

        public bool IsUnlocked(string key) {
            // Requires Init first, because unlocks is null until then.
            return unlocks.IsUnlocked(key);
        }

        bool Shop.IUnlockChecker.CheckUnlocked(ShopItem item) {
            return boughtItems.ContainsKey(item.name);
        }


        class ShopItemImpl : IShopItem
        {
            private ShopItem item;
            private MockShopImpl shop;

            public ShopItemImpl(ShopItem item, MockShopImpl shop) {
                this.item = item;
                this.shop = shop;

                var info = this.item.ItemInfo;
                // Info is a struct, so this edits a copy: the name becomes its localized text and
                // the asset's own Info stays unchanged.
                info.name = Localization.GetText(info.name);
                ItemInfo = info;
            }

            public ShopItem.Info ItemInfo { get; private set; }

            public Job Buy()
            {
                // The purchase completes at once: the unlock is saved and an already resolved Job
                // is returned.
                shop.Unlock(item);
                return Job.Resolved();
            }
        }
    }
}
