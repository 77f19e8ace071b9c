/*
 * Combines the two sources of unlocks: a key counts as unlocked if LocalUnlocks has it or the shop
 * reports an owned item that grants it. Current lazily builds the shared instance from
 * Shop.Current and LocalUnlocks.Default under a lock.
 */
namespace Melvorio.Unlocks {
    public class UnlocksSystem
    {
        private static object localLock = new object();
        private static UnlocksSystem currentSys;

        public static UnlocksSystem Current {
            get {
                lock (localLock) {
                    if (currentSys == null) {
                        currentSys = new UnlocksSystem(Shop.Current, LocalUnlocks.Default);
                    }
                    return currentSys;
                }
            }
        }

        private IShop shop;
        private LocalUnlocks localUnlocks;

        public UnlocksSystem(IShop shop, LocalUnlocks localUnlocks) {
            this.shop = shop;
            this.localUnlocks = localUnlocks;
        }

        public bool IsUnlocked(string key) {
            // Local unlocks are checked first, so the shop lookup, which may query Steam, runs
            // only when the key isn't stored locally.
            if (localUnlocks.IsUnlocked(key) || shop.IsUnlocked(key)) {
                return true;
            }
            return false;
        }
    }
}
