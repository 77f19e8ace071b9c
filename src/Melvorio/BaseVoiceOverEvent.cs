/*
 * Base of the announcer voice-over events, with a priority from 1 (highest) to 5 and an id.
 * Subclasses override eventType and GetAnnouncerLines to report their kind and the line ids to
 * play.
 */
using System;
using UnityEngine;


namespace Melvorio {
    [Serializable]
    public class BaseVoiceOverEvent {

        public enum EventType {
            DEFAULT,
            RANDOM_CLIP,
            CONCATENATED
        }

        [Range(1, 5)]
        [Tooltip("1 for higher priority, 5 for lower priority")]
        public int priority = 1;
        public string id;

        /// <summary>
        /// Never assigned in this class, so the base reports DEFAULT, the enum's first value.
        /// </summary>
        private EventType _eventType;
        public virtual EventType eventType {
            get {
                return _eventType;
            }
        }
        public virtual string[] GetAnnouncerLines() {
            return null;
        }
    }
}
