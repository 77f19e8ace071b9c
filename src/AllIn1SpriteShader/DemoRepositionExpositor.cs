/*
 * From the component's context menu, lines up the direct children along local X in child order,
 * paddingX apart, with y and z set to 0.
 */
using UnityEngine;

namespace AllIn1SpriteShader
{
    public class DemoRepositionExpositor : MonoBehaviour
    {
        [SerializeField] private float paddingX = 10f;

        [ContextMenu("RepositionExpositor")]
        private void RepositionExpositor()
        {
            int index = 0;
            Vector3 pos = Vector3.zero;
            foreach (Transform child in transform)
            {
                pos.x = index * paddingX;
                child.localPosition = pos;
                index++;
            }
        }
    }
}
