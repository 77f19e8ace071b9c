/*
 * Computes a 2D bounding box around the positions of a set of marker transforms, dropping their z,
 * for spawners to merge and test against; with no extents the box stays reset.
 */
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace Melvorio
{
    public class EnvironmentFXTrigger : MonoBehaviour
    {
        public Transform[] extents;
        AABB2D bbox = AABB2D.Default;
        public AABB2D Bbox
        {
            get { return bbox; }
        }
        public void UpdateBbox()
        {
            bbox.Reset();
            for (int i = 0; i < extents.Length; i++)
            {
                bbox.Include((Vector2)extents[i].position);
            }
        }
    }
}
