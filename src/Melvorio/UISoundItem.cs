/*
 * A UI sound asset whose clip is loaded from clipPath on demand and released through
 * Resources.UnloadAsset, with volume, pitch spread and ducking read by the player.
 */
using UnityEngine;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "UISoundItem", menuName = "ScriptableObjects/UI Sfx/UI Sound Item", order = 1)]
    public class UISoundItem : ScriptableObject
    {
        [SerializeField, HideInInspector]
        private int _uniqueId;

        /// <summary>
        /// GameUISfxSystem compares UniqueId values to tell whether two sources play the same item.
        /// </summary>
        public int UniqueId
        {
            get
            {
                return _uniqueId;
            }
            set
            {
                _uniqueId = value;
            }
        }

        public string      clipPath  = "";
        public AudioClip   clip      = null;
        public float       volume    = 1.0f;
        public float       pitchRandom = 0.1f;
        public bool        ducked;

        public void LoadClip()
        {
            clip = Resources.Load<AudioClip>(clipPath);
        }

        public void UnloadClip()
        {
            // There is nothing to release when no clip was loaded.
            if(clip == null)
            {
                return;
            }
            Resources.UnloadAsset(clip);
        }
    }
}
