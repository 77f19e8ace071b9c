// Stand-in for UnityEngine's Bounds (Unity is not available here): an axis-aligned box given by centre and extents.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
    }
}
