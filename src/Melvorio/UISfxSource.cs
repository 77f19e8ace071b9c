/*
 * Wraps one pooled AudioSource, tracking the sound item it plays and whether the pool may cut it
 * short.
 */
using UnityEngine;

namespace Melvorio
{
    public class UISfxSource : MonoBehaviour
    {
        public UISoundItem curItem;
        public AudioSource source;

        private bool _canBeInterrupted = false;
        public bool CanBeInterrupted
        {
            get
            {
                return _canBeInterrupted;
            }
            set
            {
                _canBeInterrupted = value;
            }
        }


        public void PlaySound(UISoundItem p_item, bool p_canBeInterrupted = true)
        {
            curItem = p_item;
            _canBeInterrupted = p_canBeInterrupted;
            source.clip   = p_item.clip;
            source.volume = p_item.volume;
            // Pitch is 1 plus a random offset within ±pitchRandom; the default 0.1 gives 0.9 to
            // 1.1.
            source.pitch  = 1.0f + Random.Range(-p_item.pitchRandom, p_item.pitchRandom);
            source.Play();
        }

        public void Stop()
        {
            // Only stops playback; the clip stays assigned, so the pool treats the source as busy
            // until its Update check clears it.
            source.Stop();
        }

        public void ClearItem()
        {
            curItem.UnloadClip();
            curItem = null;
            source.clip = null;
        }
    }
}
