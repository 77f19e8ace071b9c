/*
 * Maps UI sound ids to the Resources paths of their sound item assets, with a lookup dictionary
 * built from the serialized array.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Melvorio
{
    [Serializable]
    public class UISoundResItem
    {
        [SerializeField, HideInInspector]
        private int _numericId;
        public string id;
        /// <summary>
        /// GameUISfxSystem loads this path as a UISoundItem; when it is left empty, the id plays
        /// nothing.
        /// </summary>
        public string  resPath;
        public int NumericId
        {
            get
            {
                return _numericId;
            }

            set
            {
                _numericId = value;
            }
        }
    }

    [CreateAssetMenu(fileName = "UISoundMetadata", menuName = "ScriptableObjects/UI Sfx/UI Sound Metadata", order = 1)]
    public class GameUISoundMetadata : ScriptableObject
    {
        public UISoundResItem[]         soundItems;
        private Dictionary<string, UISoundResItem> items;
        public Dictionary<string, UISoundResItem> Items
        {
            get
            {
                // Built once on first access from soundItems, so later changes to the array are
                // not seen; each id must be unique because Dictionary.Add throws on a repeated
                // key.
                if(items == null)
                {
                    items = new Dictionary<string, UISoundResItem>();
                    for(int i = 0; i < soundItems.Length; i++)
                    {
                        items.Add(soundItems[i].id, soundItems[i]);
                    }
                }
                return items;
            }
        }
    }
}
