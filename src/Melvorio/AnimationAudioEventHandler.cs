/*
 * Plays a clip a set time after the animator enters a given state. Each Update first lets
 * CheckAnimationEvents pick the event for the current layer-0 state, which resets the timer and
 * played flag on a switch, then advances the timer and plays the clip once it falls in that
 * event's window.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class AnimationAudioEventHandler : MonoBehaviour
    {
        private const float FAIL_THREESHOLD = 0.08f;

        [SerializeField]
        private Animator _animator;

        [SerializeField]
        private AudioSource _audioSource;

        [SerializeField]
        private List<AnimationEvent> _animationEvents;

        private AnimationEvent _lastActiveEvent;

        private float _curEventTime;

        private bool _eventPlayed;

        private void Update()
        {
            CheckAnimationEvents();
            _curEventTime += Time.deltaTime;
            // The sound plays once inside the ±0.08 s window.
            if (!_eventPlayed && IsCorrectTime(_lastActiveEvent.timeToPlay))
            {
                _eventPlayed = true;
                PlayEventAudio(_lastActiveEvent.audioToPlay);
            }
        }

        /// <summary>
        /// Strict bounds: for timeToPlay 0.5 the timer must lie between 0.42 and 0.58.
        /// </summary>
        private bool IsCorrectTime(float _eventTime)
        {
            return _curEventTime > _eventTime - 0.08f && _curEventTime < _eventTime + 0.08f;
        }

        /// <summary>
        /// The first call only seeds event 0. After that, while the layer-0 state differs from the
        /// event's name, each pass swaps in event i, so the loop settles on the first event whose
        /// name matches, or on the last event if none does.
        /// </summary>
        private void CheckAnimationEvents()
        {
            if (_lastActiveEvent == null)
            {
                _lastActiveEvent = _animationEvents[0];
                return;
            }
            for (int i = 0; i < _animationEvents.Count; i++)
            {
                if (!_animator.GetCurrentAnimatorStateInfo(0).IsName(_lastActiveEvent.animationName))
                {
                    _lastActiveEvent = _animationEvents[i];
                    _curEventTime = 0f;
                    _eventPlayed = false;
                }
            }
        }

        private void PlayEventAudio(AudioClip p_audioClip)
        {
            _audioSource.clip = p_audioClip;
            _audioSource.Play();
        }
    }
}
