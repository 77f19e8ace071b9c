using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A stage part as the CPU players see it: its kind and a box spanned by its extents.
    /// </summary>
    public class StageCPUInfo : MonoBehaviour
    {
        public enum Type
        {
            Ground,
            Platform,
            NotInfo,
            FalsifyCollisionChecks,
        }

        public Type type;
        public bool include = true;
        public Transform[] extents;
        AABB2D bbox = AABB2D.Default;

        public AABB2D BoundingBox
        {
            get { return bbox; }
        }

        /// <summary>
        /// Rebuilds the box from the extents' current positions, so moving parts stay current.
        /// </summary>
        public void Recalculate()
        {
            bbox.Reset();
            for (int i = 0; i < extents.Length; i++)
            {
                bbox.Include((Vector2)extents[i].position);
            }
        }
    }
}
