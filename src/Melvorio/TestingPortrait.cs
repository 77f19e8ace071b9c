/*
 * Shows a texture loaded by a resource-texture component on a renderer, set through a
 * MaterialPropertyBlock under the property name texId. SetResourceTexture applies it at once if
 * the texture is already available; otherwise Update polls each frame and applies it once it
 * appears.
 */
using UnityEngine;

namespace Melvorio
{
    public class TestingPortrait : MonoBehaviour
    {
        public ResourceTextureMB resTex;
        public Renderer r;
        public string texId;
        private bool seekTex;
        private MaterialPropertyBlock mpb;
        public void SetResourceTexture(string resourcePath)
        {
            this.resTex.ResourcePath = resourcePath;

            if (this.resTex.ResTexture != null)
            {
                // The block is read from the renderer first so other per-renderer overrides
                // already on it are kept; a property block leaves the shared material unchanged.
                if (mpb == null) mpb = new MaterialPropertyBlock();
                this.r.GetPropertyBlock(mpb);
                this.mpb.SetTexture(this.texId, this.resTex.ResTexture);
                this.r.SetPropertyBlock(mpb);
                seekTex = false;
            }
            else
            {
                seekTex = true;
            }
        }

        void Update()
        {
            if (this.seekTex && this.resTex.ResTexture != null)
            {
                if (mpb == null) mpb = new MaterialPropertyBlock();
                this.r.GetPropertyBlock(mpb);
                this.mpb.SetTexture(this.texId, this.resTex.ResTexture);
                this.r.SetPropertyBlock(mpb);
                seekTex = false;
            }
        }
    }
}
