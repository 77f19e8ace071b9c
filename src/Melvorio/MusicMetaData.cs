/*
 * Holds the music list and can rebuild it from a JSON text asset, then looks songs up by id.
 */
using System;
using System.Collections.Generic;
using MiniJSON;
using UnityEngine;

namespace Melvorio
{
    public class MusicMetaData : ScriptableObject
    {
        [Serializable]
        public class MusicItem
        {
            public string id;
            public string locName;
            public string originalName;
            public string resLocation;
        }

        public MusicItem[] music;

        /// <summary>
        /// Replaces music entirely. If the text is not a JSON array, the result is an empty array
        /// rather than the old list.
        /// </summary>
        public void ParseEditorFile(TextAsset t)
        {
            List<MusicItem> musicItems = new List<MusicItem>();

            List<object> musicData = Json.Deserialize(t.text, true) as List<object>;
            if (musicData != null)
            {
                foreach (object obj in musicData)
                {
                    Dictionary<string, object> objMap = obj as Dictionary<string, object>;
                    // Entries that are not JSON objects are skipped.
                    if (objMap == null)
                    {
                        continue;
                    }

                    // Any "ignore" key skips the entry whatever its value, so "ignore": false
                    // still skips it.
                    if (objMap.ContainsKey("ignore"))
                    {
                        continue;
                    }
                
                    // A missing key leaves its field null, and a non-string value such as a number
                    // also becomes null through the as cast. Items keep the file's order.
                    MusicItem item = new MusicItem();
                    
                    if (objMap.TryGetValue("id", out object val))
                    {
                        item.id = val as string;
                    }
                
                    if (objMap.TryGetValue("locName", out val))
                    {
                        item.locName = val as string;
                    }
                
                    if (objMap.TryGetValue("originalName", out val))
                    {
                        item.originalName = val as string;
                    }
                
                    if (objMap.TryGetValue("resLocation", out val))
                    {
                        item.resLocation = val as string;
                    }
                    
                    musicItems.Add(item);
                }
            }
            
            music = musicItems.ToArray();
        }

        /// <summary>
        /// Returns the first item with the id, or null. music must already be set, by the inspector
        /// or by ParseEditorFile.
        /// </summary>
        public MusicItem FindMusicItem(string songId)
        {
            MusicItem item = null;
            foreach(MusicItem music in this.music)
            {
                if(music.id == songId)
                {
                    item = music;
                    break;
                }
            }

            return item;
        }
    }
}
