/*
 * One inspector entry: animator state name, the clip, and the seconds after entering that state to
 * play it.
 */
using UnityEngine;

namespace Melvorio
{
    [System.Serializable]
    public class AnimationEvent
    {
        public string animationName;

        public AudioClip audioToPlay;

        public float timeToPlay;
    }
}
