/*
 * Editor-set table of items. Each entry pairs a GameAgent with its GameModeSetup.Items value and
 * holds likely (default 10), maxSpawn (default 1), an active flag, a dontSpawnWhenSpawned list,
 * and localization and image resource strings. The class holds data only.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    public class ItemMetaData : ScriptableObject
    {
        [Serializable]
        public class Item
        {
            public GameAgent agent;
            public GameModeSetup.Items item;
            public int likely = 10;
            public int maxSpawn = 1;
            public bool active;
            public GameModeSetup.Items[] dontSpawnWhenSpawned;

            public string locName;
            public string locDescription;
            
            public string resImage;
        }

        public Item[] items;
    }
}
