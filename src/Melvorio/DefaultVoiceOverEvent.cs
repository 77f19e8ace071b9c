/*
 * A voice-over event that plays one fixed line. It reports DEFAULT and returns announcerLineId as
 * a one-element array, even when that id is null or empty.
 */
using System;
using UnityEngine;


namespace Melvorio {
    [Serializable]
    public class DefaultVoiceOverEvent : BaseVoiceOverEvent {
        public string announcerLineId;
        /// <summary>
        /// Reports DEFAULT.
        /// </summary>
        public override EventType eventType {
            get {
                return EventType.DEFAULT;
            }
        }

        public override string[] GetAnnouncerLines() {
            return new string[] { this.announcerLineId };
        }
    }
}
