/*
 * Collects every unlock key from each character's arcade unlocks and unlocked-by ids and from
 * every item in the configured shop lists. It then passes all of them, each with an empty value,
 * to the default local unlock store in one call.
 */
using Melvorio.Unlocks;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class UnlockCheats : MonoBehaviour
    {
        [SerializeField]
        private GameMetaData gmd;

        [SerializeField]
        private ShopItemList[] unlocklists;

        private void UnlockEverything()
        {
            List<LocalUnlocks.Value> unlocks = new List<LocalUnlocks.Value>();

            foreach (CharacterMetaData character in this.gmd.characterMetas)
            {
                // Either array may be null and is then skipped; keys are not de-duplicated, so a
                // key found in several places is added several times.
                if (character.arcadeUnlocks != null)
                {
                    for (int i = 0; i < character.arcadeUnlocks.Length; i++)
                    {
                        unlocks.Add(new LocalUnlocks.Value { key = character.arcadeUnlocks[i], value = string.Empty });
                    }
                }

                if (character.unlockedByUnlockIds != null)
                {
                    for (int i = 0; i < character.unlockedByUnlockIds.Length; i++)
                    {
                        unlocks.Add(new LocalUnlocks.Value { key = character.unlockedByUnlockIds[i], value = string.Empty });
                    }
                }
            }

            foreach (ShopItemList list in this.unlocklists)
            {
                foreach (ShopItem item in list.GetItems())
                {
                    string[] keys = item.GetUnlockKeys();
                    for(int i=0;i<keys.Length; i++)
                    {
                        unlocks.Add(new LocalUnlocks.Value { key = keys[i], value = string.Empty });
                    }
                }
            }

            LocalUnlocks.Default.Unlock(unlocks);
            Debug.Log("Unlocked everything");
        }

    }
}
