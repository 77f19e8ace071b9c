/*
 * Asset describing a timed sound sequence: a total length in milliseconds and a list of sound ids,
 * each with the millisecond at which it plays.
 */
using UnityEngine;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "SFXTimeline", menuName = "ScriptableObjects/SFXTimeline", order = 1)]
    public class SFXTimeline : ScriptableObject
    {
        [System.Serializable]
        public struct PlaySFX
        {
            public string sfxid;
            public float atMillisecond;
        }

        public float lengthMilliseconds;

        public PlaySFX[] timeline;
    }
}
