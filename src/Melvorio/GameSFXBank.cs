/*
 * Maps string ids to GameSFX assets from a serialized entry list, and plays or returns them by id,
 * ignoring unknown ids.
 */
using UnityEngine;

namespace Melvorio
{
    public class GameSFXBank : MonoBehaviour
    {
        [System.Serializable]
        public class SFXEntry
        {
            public string id;

            public GameSFX sfx;
        }

        [HideInInspector]
        public SFXEntry[] entries;

        private System.Collections.Generic.Dictionary<string, GameSFX> ed;

        private System.Collections.Generic.Dictionary<string, GameSFX> ED
        {
            get
            {
                // Built once, on first use, from entries. Dictionary.Add throws if two entries
                // share an id, and later edits to entries are not seen.
                if (ed == null)
                {
                    ed = new System.Collections.Generic.Dictionary<string, GameSFX>();
                    for (int i = 0; i < entries.Length; i++)
                    {
                        ed.Add(entries[i].id, entries[i].sfx);
                    }
                }
                return ed;
            }
        }

        public void PlaySFX(string id)
        {
            if (!ED.ContainsKey(id))
            {
                return;
            }
            GameSFX gameSFX = ED[id];
            // Plays the entry, then each sound linked through layeredSound, stopping at the first
            // null link.
            do
            {
                gameSFX.Play(null, 0f);
                gameSFX = gameSFX.layeredSound;
            }
            while (gameSFX != null);
        }

        public void PlaySFX(string id, GameInstance context, GameAgent ga = null)
        {
            if (!ED.ContainsKey(id))
            {
                return;
            }
            GameSFX sfx = ED[id];
            // Passes the sound to the game instance's handler with one less than its next frame
            // index and the optional agent.
            context.sfxhandler.PlaySFX(sfx, context.NextFrameIndex - 1, ga);
        }

        public GameSFX GetSFX(string id)
        {
            if (!ED.ContainsKey(id))
            {
                return null;
            }
            return ED[id];
        }
    }
}
