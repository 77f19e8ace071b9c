/*
 * Plays voice-over sounds or events on a timeline. VoTimeEvent holds one entry and plays it as a
 * sound or an event. VoiceOverTrigger walks its list in order, timing each entry from when the
 * previous one fired. With _playOnStartOnly set, only the first entry plays, once at Start.
 * Restart rewinds to the first entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio {
	[System.Serializable]
	public class VoTimeEvent {
		public enum TriggerType {
			Sound,
			Event
		}
		public TriggerType type;
		
		public string id;
		public float timeToPlay;

		public void Play() {
			if (string.IsNullOrEmpty(id)) {
				Debug.LogError("VoiceOverTrigger: No id specified");
				return;	
			}
			if (type == TriggerType.Event) {
				GameVOSystem.Instance.EventsHandler.StartEvent(id, false);
			} else {
				GameVOSystem.Instance.PlaySound(id);
			}
		}
	}
	
	public class VoiceOverTrigger : MonoBehaviour {
		private const float FAIL_THREESHOLD = 0.07f;
		
		[SerializeField] bool _playOnStartOnly;
		[SerializeField] List<VoTimeEvent> _timeEvents;

		private int _lastEventIndex;
		private float _curEventTime;

		private void Start() {
			if (_playOnStartOnly && _timeEvents.Count > 0) {
				_timeEvents[0].Play();
			}
		}

		private void Update() {
			if (_playOnStartOnly || _lastEventIndex > _timeEvents.Count - 1) { return; }

			if (IsCorrectTime(_timeEvents[_lastEventIndex].timeToPlay)) {
				_timeEvents[_lastEventIndex].Play();
				SetupNextEvent();
			}
			
			_curEventTime += Time.deltaTime;
		}

		public void Restart() {
			_curEventTime = 0;
			_lastEventIndex = 0;
		}

		private void SetupNextEvent() {
			_curEventTime = 0;
			_lastEventIndex++;
		}

		private bool IsCorrectTime(float _eventTime) {
			// An entry fires on a frame whose accumulated time lies strictly within 0.07 s of its
			// timeToPlay; e.g. a timeToPlay of 1.0 matches only between 0.93 and 1.07.
			return   (_curEventTime > (_eventTime - FAIL_THREESHOLD)) 
						   && (_curEventTime < (_eventTime + FAIL_THREESHOLD));
		}
	}
}
