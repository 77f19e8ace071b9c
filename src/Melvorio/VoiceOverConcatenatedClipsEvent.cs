/*
 * A voice-over event that plays several lines in sequence. It reports CONCATENATED and builds one
 * line id per concatenatedLines entry, in order.
 */
using System;
using UnityEngine;


namespace Melvorio {
    [Serializable]
    public class VoiceOverConcatenatedClipsEvent : BaseVoiceOverEvent {
        public announcerLineId[] concatenatedLines;
        public override EventType eventType {
            get {
                return EventType.CONCATENATED;
            }
        }

        /// <summary>
        /// Returns a new array each call. Each slot is drawn again through GetId, so entries with
        /// several options may differ between calls, and an entry with no ids leaves null in its
        /// slot.
        /// </summary>
        public override string[] GetAnnouncerLines() {
            var lines = new string[concatenatedLines.Length];
            for(int i = 0; i < concatenatedLines.Length; ++i) {
                lines[i] = concatenatedLines[i].GetId();
            }
            return lines;
        }
    }
}
