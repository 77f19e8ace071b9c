/*
 * A voice-over event that reports RANDOM_CLIP and returns its announcerLinesId array itself, not a
 * copy. No line is chosen here.
 */
using System;
using UnityEngine;


namespace Melvorio
{
    [Serializable]
    public class VoiceOverRandomClipEvent : BaseVoiceOverEvent
    {

        public string[] announcerLinesId;

        public override EventType eventType {
            get {
                return EventType.RANDOM_CLIP;
            }
        }

        public override string[] GetAnnouncerLines() {
            return announcerLinesId;
        }
    }
}
