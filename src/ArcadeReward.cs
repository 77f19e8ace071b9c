/*
 * Shows a shop item's picture in a reward panel. Initialize loads the item's image path into the
 * portrait, and each frame the raw image is reset to its native size and then scaled so it fits
 * within the container.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Melvorio.Unlocks;

public class ArcadeReward : MonoBehaviour
{
    [SerializeField] SetSlotPortrait imagePortrait;
    [SerializeField] RectTransform imageContainer;
    [SerializeField] RawImage rawImage;

    public void Initialize(ShopItem shopItem)
    {
        SetupImage(shopItem);
    }

    void SetupImage(ShopItem shopItem)
    {
        var itemInfo = shopItem.ItemInfo;

        imagePortrait.SetResourceTexture(itemInfo.imagePath);
        AdjustImageSize();
    }

    /// <summary>
    /// Scale is applied to localScale, so the rect keeps its native size. Too large images shrink
    /// to fit the container on their shorter side. Images smaller than the container on both axes
    /// grow by the ratio of their longer side, e.g. a 200x100 image in a 400x400 container gets 400
    /// / 200 = 2.
    /// </summary>
    void AdjustImageSize()
    {
        var newSizeScale = 1.0f;

        if (rawImage.rectTransform.rect.width > rawImage.rectTransform.rect.height)
        {
            if (rawImage.rectTransform.rect.height > imageContainer.rect.height)
            {
                newSizeScale =  imageContainer.rect.height / rawImage.rectTransform.rect.height;
            }
        }
        else
        {
            if (rawImage.rectTransform.rect.width > imageContainer.rect.width)
            {
                newSizeScale = imageContainer.rect.width / rawImage.rectTransform.rect.width;
            }
        }

        if (rawImage.rectTransform.rect.width < imageContainer.rect.width)
        {
            if (rawImage.rectTransform.rect.height < imageContainer.rect.height)
            {
                if (rawImage.rectTransform.rect.width > rawImage.rectTransform.rect.height)
                {
                    newSizeScale = imageContainer.rect.width / rawImage.rectTransform.rect.width;
                }
                else
                {
                    newSizeScale = imageContainer.rect.height / rawImage.rectTransform.rect.height;
                }
            }
        }

        rawImage.rectTransform.localScale = new Vector3(newSizeScale, newSizeScale, newSizeScale);
    }

    /// <summary>
    /// Reset to native size first, so the rect measured in AdjustImageSize always reflects the
    /// texture the raw image holds now and not last frame's size.
    /// </summary>
    void Update()
    {
        rawImage.SetNativeSize();
        AdjustImageSize();
    }
}
