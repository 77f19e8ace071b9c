/*
 * Registers a set of cameras with EnforceAspectManager while this object lives. When asked, it
 * shrinks each camera's viewport to hold the manager's target aspect, centred with bars on two
 * sides.
 */
using UnityEngine;

namespace Melvorio
{
    public class EnforceAspect : MonoBehaviour
    {
        public Camera[] cameras;

        /// <summary>
        /// Registering applies the manager's current scale at once; this object stays registered
        /// until it is destroyed.
        /// </summary>
        private void OnEnable()
        {
            EnforceAspectManager.AddEnforcer(this);
        }

        private void OnDestroy()
        {
            EnforceAspectManager.RemoveEnforcer(this);
        }

        public void Enforce(float scaleheight)
        {
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];

                // Below 1 the window is narrower than the target, so the camera keeps full width
                // at reduced height, centred vertically. A 4:3 window gives height 0.75 at y
                // 0.125. Otherwise the width shrinks to 1/scaleheight, centred horizontally.
                if (scaleheight < 1.0f)
                {
                    Rect rect = cam.rect;

                    rect.width = 1.0f;
                    rect.height = scaleheight;
                    rect.x = 0;
                    rect.y = (1.0f - scaleheight) / 2.0f;

                    cam.rect = rect;
                }
                else
                {
                    float scalewidth = 1.0f / scaleheight;

                    Rect rect = cam.rect;

                    rect.width = scalewidth;
                    rect.height = 1.0f;
                    rect.x = (1.0f - scalewidth) * 0.5f;
                    rect.y = 0;

                    cam.rect = rect;
                }
            }
        }
    }
}
