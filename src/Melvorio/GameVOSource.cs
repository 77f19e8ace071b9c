/*
 * One pooled announcer voice. It wraps an AudioSource and plays either a single GameVO through
 * PlaySound or a chain of GameVOs through the coroutine that StartConcatenation starts.
 * GameVOSystem polls it and releases it with ClearItem or ClearConcatenationItems once playback
 * ends. _usedForConcatenation marks a chain that is not yet cleared, and _concatenationFinished
 * tells the system when the chain's coroutine has ended.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class GameVOSource : MonoBehaviour
    {
        /// <summary>
        /// Fraction of each clip's length that the next chained line overlaps.
        /// </summary>
        private const float REVERB_DELAY_PERCENT = 0.4f;
        
        private bool _usedForConcatenation;
        /// <summary>
        /// Starts true, so a fresh source accepts StartConcatenation.
        /// </summary>
        private bool _concatenationFinished = true;

        public GameVO curVoItem;
        public AudioSource source;
        public GameVO[] voItemsUsedInConcatenation;
        /// <summary>
        /// Compared against event priorities by StopFromPriority and GetClipPriority, and kept
        /// after the source is cleared.
        /// </summary>
        public int curEventPriority;

        public bool UsedForConcatenation
        {
            get
            {
                return _usedForConcatenation;
            }
            set
            {
                _usedForConcatenation = value;
            }
        }

        public bool ConcatenationFinished
        {
            get
            {
                return _concatenationFinished;
            }
            set
            {
                _concatenationFinished = value;
            }
        }

        //-------------------
        public void PlaySound(GameVO voItem)
        {
            curVoItem = voItem;
            curEventPriority = voItem.priority;
            source.volume = voItem.volume;
            source.clip = voItem.PickRandomClip();
            source.Play();
        }

        //-------------------
        public void Stop()
        {
            // Setting the finished flag lets the system's Update treat a stopped chain as done.
            // The clip and the chain items are left in place, so Update's cleanup still finds this
            // source.
            StopAllCoroutines();
            source.Stop();
            _concatenationFinished = true;
        }

        //-------------------
        public void ClearItem()
        {
            // Requires a current item, and the system calls it only for sources that played a
            // single GameVO.
            curVoItem.UnloadClips(false);
            curVoItem = null;
            source.clip = null;
        }

        //-------------------
        public void ClearConcatenationItems()
        {
            for (int i = 0; i < voItemsUsedInConcatenation.Length; i++)
            {
                voItemsUsedInConcatenation[i].UnloadClips(false);
            }
            voItemsUsedInConcatenation = null;
            _usedForConcatenation = false;
            source.clip = null;
        }

        //-------------------
        public bool HasConcatenatedItem(int itemId)
        {
            if (voItemsUsedInConcatenation == null)
            {
                return false;
            }
            for (int i = 0; i < voItemsUsedInConcatenation.Length; i++)
            {
                if (voItemsUsedInConcatenation[i].UniqueId == itemId)
                {
                    return true;
                }
            }
            return false;
        }
        
        public void StartConcatenation(int eventPriority, GameVO[] voItemsArray)
        {
            // Refuses while a chain is in progress or not yet cleared, so one source never runs
            // two chains.
            if(_usedForConcatenation || !_concatenationFinished) {
                return;
            }
            _usedForConcatenation = true;
            voItemsUsedInConcatenation = voItemsArray;
            curEventPriority = eventPriority;
            StopAllCoroutines();
            StartCoroutine(ConcatenationCoroutine(voItemsArray));
        }

        //-------------------
        public IEnumerator ConcatenationCoroutine(GameVO[] voItemsArray)
        {
            // A line whose random clip is null is skipped with no waiting. For a 2.0 s clip with
            // waitTimeAfterConcat 0.1, the delay is 2.0 - 0.8 + 0.1 = 1.3 s, so the next line
            // starts during the last 0.8 s of this one.
            _concatenationFinished = false;
            for (int i = 0; i < voItemsArray.Length; i++)
            {
                AudioClip curClip = voItemsArray[i].PickRandomClip();
                if (curClip != null)
                {
                    source.volume = voItemsArray[i].volume;
                    // Setting clip keeps the source marked busy for GetFreeSource and for the
                    // system's Update, even though PlayOneShot plays the clip independently.
                    source.clip = curClip;

                    yield return new WaitForSeconds(voItemsArray[i].waitTimeBeforeConcat);
                    source.PlayOneShot(curClip);

                    float clipDuration = source.clip.length * REVERB_DELAY_PERCENT;
                    float initialDelay = source.clip.length - clipDuration + voItemsArray[i].waitTimeAfterConcat;
                    yield return new WaitForSeconds(initialDelay);
                }
            }
            _concatenationFinished = true;
        }
    }
}
