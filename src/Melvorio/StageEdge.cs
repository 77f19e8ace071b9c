/*
 * Marks a stage edge as facing right or left; order_added starts at -1 and is not serialized.
 */
using UnityEngine;

namespace Melvorio
{
    public class StageEdge : MonoBehaviour
    {
        public enum EdgeDirection
        {
            Right, Left
        }
        public EdgeDirection edgedirection;
        [System.NonSerialized]
        public int order_added = -1;

    }
}
