/*
 * Each frame turns the object so its forward axis points along world +Z.
 */
using UnityEngine;

namespace AllIn1SpriteShader
{
    public class DemoItem : MonoBehaviour
    {
        private static Vector3 lookAtZ = new Vector3(0, 0, 1);
        void Update()
        {
            transform.LookAt(transform.position + lookAtZ);
        }
    }
}
