/*
 * Maps music ids to MusicMetaData entries and loads an entry's GameMusic asset from Resources by
 * its resLocation path. The id lookup is built lazily from musicmeta.music on first use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class GameMusicBank : MonoBehaviour
    {
        public MusicMetaData musicmeta;

        Dictionary<string, MusicMetaData.MusicItem> ed;
        /// <summary>
        /// Built once on first access. A repeated id in musicmeta.music makes Dictionary.Add throw,
        /// and later edits to musicmeta are not picked up.
        /// </summary>
        Dictionary<string, MusicMetaData.MusicItem> ED
        {
            get
            {
                if (ed == null)
                {
                    ed = new Dictionary<string, MusicMetaData.MusicItem>();
                    for (int i = 0; i < this.musicmeta.music.Length; i++)
                    {
                        this.ed.Add(this.musicmeta.music[i].id, this.musicmeta.music[i]);
                    }
                }
                return ed;
            }
        }

        public void WarmupMusic(string id)
        {
            MusicMetaData.MusicItem data = this.GetMusicEntry(id);
            if (data == null)
                return;

            if (!string.IsNullOrEmpty(data.resLocation))
            {
                // Only starts loading: the request is discarded, so nothing is returned here.
                Resources.LoadAsync<GameMusic>(data.resLocation);
            }
        }

        public GameMusic GetMusic(string id)
        {
            MusicMetaData.MusicItem data = this.GetMusicEntry(id);
            if (data == null)
                return null;

            if (!string.IsNullOrEmpty(data.resLocation))
            {
                // Loads synchronously. The result is null when the id is unknown, the path is
                // empty, or Resources finds no GameMusic at the path.
                return Resources.Load<GameMusic>(data.resLocation);
            }

            return null;
        }

        public MusicMetaData.MusicItem GetMusicEntry(string id)
        {
            MusicMetaData.MusicItem musicitem;
            if (this.ED.TryGetValue(id, out musicitem))
            {
                return musicitem;
            }
            return null;
        }
    }
}
