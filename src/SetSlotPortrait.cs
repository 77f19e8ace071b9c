/*
 * Shows a portrait either as a RawImage texture loaded from a resource path or as a Sprite on the
 * child Image, enabling whichever is used and hiding the other. Path loads go through resTex. If
 * its texture is not ready yet, Update checks each frame until the texture appears and then shows
 * it.
 */
using Melvorio;
using UnityEngine;
using UnityEngine.UI;

public class SetSlotPortrait : MonoBehaviour
{
    public bool SetNativeSize = true;

    public RawImage rawImage;
    public Image image;
    public ResourceTextureMB resTex;
    public string texId;

    bool seekTex;
    bool usesPath;

    void Awake()
    {
        rawImage = GetComponent<RawImage>();
        image = GetComponentInChildren<Image>();
        if(rawImage)
        {
            rawImage.enabled = false;
        }
    }

    public void SetResourceTexture(string resourcePath)
    {
        if (image)
        {
            image.enabled = false;
        }
        rawImage.enabled = true;

        // Marks path mode so the per-frame check in Update applies. SetSprite clears this mark,
        // which stops a pending load from overwriting the sprite.
        usesPath = true;

        resTex.ResourcePath = resourcePath;
        SetResourceTexture(resTex);
    }

    public void SetSprite(Sprite sprite)
    {
        // A null sprite is ignored and leaves the current display unchanged.
        if(sprite != null)
        {
            if (rawImage)
            {
                rawImage.enabled = false;
            }
            image.enabled = true;

            usesPath = false;

            image.sprite = sprite;
            if (SetNativeSize)
            {
                image.SetNativeSize();
            }
        }
    }

    void SetResourceTexture(ResourceTextureMB resTex)
    {
        if (rawImage != null)
        {
            if (resTex.ResTexture != null)
            {
                rawImage.texture = resTex.ResTexture;
                rawImage.enabled = true;
                seekTex = false;
            }
            else
            {
                seekTex = true;
                rawImage.enabled = false;
            }

        }
    }

    void Update()
    {
        if (usesPath && seekTex && resTex.ResTexture != null)
        {
            rawImage.texture = resTex.ResTexture;
            rawImage.enabled = true;
            seekTex = false;

            // Native sizing happens only when the texture arrives through this per-frame check,
            // not when it is ready immediately.
            if (SetNativeSize)
            {
                rawImage.SetNativeSize();
            }
        }
    }
}
