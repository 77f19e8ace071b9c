/*
 * Component holding only a ShowHandles flag, with no behaviour of its own.
 */
using UnityEngine;

namespace Melvorio
{
    public class EditCollider2D : MonoBehaviour
    {
        public bool ShowHandles;
    }
}
