using System;
using UnityEngine;


namespace Melvorio {
    [Serializable]
    public class DefaultVoiceOverEvent : BaseVoiceOverEvent {
        public string announcerLineId;
        /// <summary>
        /// Reports RANDOM_CLIP, the same as VoiceOverRandomClipEvent, not DEFAULT.
        /// </summary>
        public override EventType eventType {
            get {
                return EventType.RANDOM_CLIP;
            }
        }

        /// <summary>
        /// Builds a new one-element array on every call.
        /// </summary>
        public override string[] GetAnnouncerLines() {
            return new string[] { this.announcerLineId };
        }
    }
}
