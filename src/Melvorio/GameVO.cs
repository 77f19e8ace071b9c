/*
 * Describes one voice-over item as an asset: a set of alternative clips with their Resources
 * paths, plus priority, stop flags and wait times held as plain data. Clips can be loaded from
 * their paths, unloaded unless kept for battle, picked at random, and used to estimate a duration.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "GameVoiceOver", menuName = "ScriptableObjects/VoiceOver/VoiceOverItem", order = 1)]
    public class GameVO : ScriptableObject
    {
        [Range(1, 5)]
        [Tooltip("1 for higher priority, 5 for lower priority")]
        public int priority = 1;

        [HideInInspector]
        [SerializeField]
        private int _uniqueId;

        [HideInInspector]
        [SerializeField]
        private bool _keepLoadedInBattle;

        public string[] clipsPath;

        public AudioClip[] clips;

        public float volume;

        public bool shouldStopLessPriority;

        public bool shouldStopSamePriority;

        public float waitTimeBeforeConcat;

        public float waitTimeAfterConcat;

        private const float REVERB_DELAY_PERCENT = 0.55f;

        public int UniqueId
        {
            get
            {
                return this._uniqueId;
            }
            set
            {
                this._uniqueId = value;
            }
        }

        public bool KeepLoadedInBattle
        {
            get
            {
                return this._keepLoadedInBattle;
            }
            set
            {
                this._keepLoadedInBattle = value;
            }
        }

        public AudioClip PickRandomClip()
        {
            if (this.clips.Length == 0)
            {
                return null;
            }
            // Random.Range with int bounds excludes the upper bound, so each index from 0 to
            // Length-1 is equally likely.
            int num = (this.clips.Length != 0) ? UnityEngine.Random.Range(0, this.clips.Length) : 0;
            return this.clips[num];
        }

        public bool HasClip(AudioClip p_clip)
        {
            for (int i = 0; i < this.clips.Length; i++)
            {
                if (p_clip == this.clips[i])
                {
                    return true;
                }
            }
            return false;
        }

        public void LoadClips(bool loadedInBattle = false)
        {
            // Nothing loads when there are no paths or loadedInBattle is true. Otherwise each path
            // fills the clip slot at the same index, so clips needs at least as many slots as
            // clipsPath.
            if (this.clipsPath == null | loadedInBattle)
            {
                return;
            }
            for (int i = 0; i < this.clipsPath.Length; i++)
            {
                this.clips[i] = Resources.Load<AudioClip>(this.clipsPath[i]);
            }
        }

        public void UnloadClips(bool forceUnload = false)
        {
            if (this.clips == null)
            {
                return;
            }
            // Clips flagged to stay loaded in battle are kept unless forceUnload is set.
            if (this._keepLoadedInBattle && !forceUnload)
            {
                return;
            }
            for (int i = 0; i < this.clips.Length; i++)
            {
                Resources.UnloadAsset(this.clips[i]);
            }
        }

        public float GetDuration()
        {
            float num = 0f;
            if (this.clips.Length != 0)
            {
                for (int i = 0; i < this.clips.Length; i++)
                {
                    // Averages, over all clips, 55% of each clip's length plus the after-concat
                    // wait. Clips of 2 s and 4 s with a 0.5 s wait give (1.6 + 2.7) / 2 = 2.15 s,
                    // and no clips gives 0.
                    num += this.clips[i].length * 0.55f + this.waitTimeAfterConcat;
                }
                num /= (float)this.clips.Length;
            }
            return num;
        }
    }
}
