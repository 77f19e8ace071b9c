/*
 * Component pairing string ids with SFXTimeline assets; the entries array is hidden from the
 * default Inspector.
 */
using UnityEngine;

namespace Melvorio
{
    public class SFXTimelineBank : MonoBehaviour
    {
        [System.Serializable]
        public class TLID
        {
            public string id;
            public SFXTimeline timeline;
        }
        [HideInInspector]
        public TLID[] entries;
    }
}
