/*
 * Shows one or two logo sprites on a credits row, sizing each image to its sprite's native pixel
 * size.
 */
using UnityEngine;
using UnityEngine.UI;

public class CreditLogo : MonoBehaviour
{
    [SerializeField] private Image image1;
    [SerializeField] private Image image2;

    public void Initialize(Sprite[] spriteList)
    {
        // Only arrays of length one or two are handled; with an empty or longer array neither
        // image is touched and both keep whatever state they had.
        if (spriteList.Length == 1)
        {
            image1.gameObject.SetActive(true);
            image2.gameObject.SetActive(false);
            image1.sprite = spriteList[0];
            image1.SetNativeSize();
        }
        else if (spriteList.Length == 2)
        {
            image1.gameObject.SetActive(true);
            image2.gameObject.SetActive(true);
            image1.sprite = spriteList[0];
            image1.SetNativeSize();
            image2.sprite = spriteList[1];
            image2.SetNativeSize();
        }
    }

    public void Initialize(Sprite sprite)
    {
        image1.gameObject.SetActive(true);
        image2.gameObject.SetActive(false);
        image1.sprite = sprite;
        image1.SetNativeSize();
    }
}
