/*
 * Holds id-to-effect pairs edited as an array, with a lookup dictionary built lazily from that
 * array on first use and a cached array of its values. GetFX and SetFX work only on the
 * dictionary, so SetFX changes what GetFX and GetFXs return but not Entries, which FXHandler reads
 * to build its tables. EditDraw edits the array directly through an EditDrawer layout.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class GameFXBank : MonoBehaviour
    {
        [System.Serializable]
        public class Entry
        {
            public GameFX fx;
            public string id = string.Empty;
        }
        [SerializeField] Entry[] entries;
        public Entry[] Entries
        {
            get { return entries; }
        }
        Dictionary<string, GameFX> entryDict;
        private Dictionary<string, GameFX> EntryDict
        {
            get
            {
                // Built once. Dictionary.Add throws on a duplicate id, so entries need unique ids
                // before the first lookup.
                if (entryDict == null)
                {
                    entryDict = new Dictionary<string, GameFX>();
                    for (int i = 0; i < entries.Length; i++)
                    {
                        entryDict.Add(entries[i].id, entries[i].fx);
                    }
                }
                return entryDict;
            }
        }
        public GameFX GetFX(string id)
        {
            if (EntryDict.TryGetValue(id, out GameFX g))
            {
                return g;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Adds or replaces the id and drops the cached array, so GetFXs sees the change even when
        /// the count stays the same.
        /// </summary>
        public void SetFX(string id, GameFX fx)
        {
            EntryDict[id] = fx;
            storedFxList = null;
        }
        GameFX[] storedFxList = null;
        private GameFX[] GetStoredFxList()
        {
            // The cache is rebuilt when SetFX clears it or when the count changes.
            if (storedFxList == null || storedFxList.Length != EntryDict.Count)
            {
                ICollection<GameFX> values = EntryDict.Values;
                storedFxList = new GameFX[values.Count];
                values.CopyTo(storedFxList, 0);
            }
            return storedFxList;
        }
        /// <summary>
        /// Returns the shared cached array in the dictionary's value order; FXHandler only iterates
        /// it.
        /// </summary>
        public GameFX[] GetFXs()
        {
            return GetStoredFxList();
        }
        public void EditDraw(EditDrawer ed)
        {
            if(entries == null){
                entries = new Entry[0];
            }
            ed.Vertical(0f, (r)=>{
                // The removal index is recorded while rows are drawn and applied after the loop,
                // so the array is not resized mid-draw.
                int remove = -1;
                for(int i = 0; i < entries.Length; i++)
                {
                    if(entries[i] == null)
                    {
                        entries[i] = new Entry();
                    }
                    Entry edit = entries[i];
                    ed.Horizontal(0f, (rr)=>{
                        edit.fx = ed.ObjectField(edit.fx, typeof(GameFX)) as GameFX;
                        edit.id = ed.TextField(edit.id, GUILayout.MaxWidth(150f));
                        if(GUILayout.Button(ed.Del, GUILayout.Width(20f)))
                        {
                            remove = i;
                        }
                    });
                }
                if(remove > -1 && remove < entries.Length)
                {
                    // Copies every entry except the removed one into an array one element shorter.
                    Entry[] no = new Entry[entries.Length-1];
                    int walk = 0;
                    for(int i = 0; i < entries.Length; i++ )
                    {
                        if(i != remove)
                        {
                            no[walk] = entries[i];
                            walk++;
                        }
                    }
                    entries = no;
                }
                // Appends a blank entry with an empty id.
                if(GUILayout.Button(ed.Add))
                {
                    Entry[] no = new Entry[entries.Length+1];
                    entries.CopyTo(no, 0);
                    no[entries.Length] = new Entry();
                    entries = no;
                }
            });
        }
    }
}
