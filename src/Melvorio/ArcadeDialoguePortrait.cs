/*
 * Shows one dialogue portrait by loading a texture through a ResourceTextureMB and putting it on a
 * Renderer, a RawImage, or both. SetResourceTexture applies the texture at once when it is already
 * loaded. Otherwise it hides the image, and Update checks each frame until the texture appears,
 * then applies it the same way.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class ArcadeDialoguePortrait : MonoBehaviour
    {
        public enum PortraitBehaviour
        {
            Static,
            Talking,
            Agitated,
            None
        }

        public PortraitBehaviour behave;

        public Transform manip;
        public ResourceTextureMB resTex;
        public RawImage image;
        public Renderer rend;

        public string texId;
        /// <summary>
        /// Created on first use and then reused. GetPropertyBlock fills it from the renderer before
        /// the texture is set, so overrides already on that renderer stay in place.
        /// </summary>
        MaterialPropertyBlock mpb;

        /// <summary>
        /// True while a requested texture has not loaded yet; Update does nothing unless this is
        /// set.
        /// </summary>
        bool seekTex;

        public void SetResourceTexture(string resourcePath)
        {
            this.resTex.ResourcePath = resourcePath;
            if (resTex.ResTexture != null)
            {
                if (mpb == null)
                    mpb = new MaterialPropertyBlock();
                if (rend != null)
                {
                    rend.GetPropertyBlock(mpb);
                    mpb.SetTexture(texId, resTex.ResTexture);
                    rend.SetPropertyBlock(mpb);
                }
                if (image != null)
                {
                    image.texture = resTex.ResTexture;
                    image.enabled = true;
                }
                seekTex = false;
            }
            else
            {
                if (image != null)
                    image.enabled = false;
                seekTex = true;
            }
        }

        void Update()
        {
            if (seekTex && resTex.ResTexture != null)
            {
                if (mpb == null)
                    mpb = new MaterialPropertyBlock();
                if (rend != null)
                {
                    rend.GetPropertyBlock(mpb);
                    mpb.SetTexture(texId, resTex.ResTexture);
                    rend.SetPropertyBlock(mpb);
                }
                if (image != null)
                {
                    image.texture = resTex.ResTexture;
                    image.enabled = true;
                }
                seekTex = false;
            }
        }

        /// <summary>
        /// Deactivating the object also stops Update, so a texture that is still pending is only
        /// applied once the portrait is active again.
        /// </summary>
        public void TogglePortrait(bool value)
        {
            this.gameObject.SetActive(value);
        }

        public void MovePortrait(float dt, float offset)
        {
        }
    }
}
