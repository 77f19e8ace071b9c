/*
 * Shows a texture in a RawImage, either passed in directly or taken from a ResourceTextureMB by
 * path. When the resource texture is not ready yet, the image stays hidden and Update checks every
 * frame until it appears, then shows it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class SetPreviewPortrait : MonoBehaviour
    {
        public ResourceTextureMB resTex;

        public RawImage image;

        public string texId;

        private bool seekTex;

        public void SetResourceTexture(string resourcePath)
        {
            resTex.ResourcePath = resourcePath;

            if (resTex.ResTexture != null)
            {
                image.texture = resTex.ResTexture;
                image.enabled = true;
                seekTex = false;
            }
            else
            {
                // The image is hidden while waiting, so no stale texture shows under the new path.
                seekTex = true;
                image.enabled = false;
            }
        }

        public void SetResourceTexture(Texture texture)
        {
            image.texture = texture;
            image.enabled = true;
            // Clearing seekTex stops a pending path lookup from replacing this texture later in
            // Update.
            seekTex = false;
        }

        void Update()
        {

            if (seekTex)
            {
                if (resTex.ResTexture != null)
                {
                    image.texture = resTex.ResTexture;
                    image.enabled = true;
                    seekTex = false;
                }
            }
        }
    }
}
