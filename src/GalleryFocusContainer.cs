/*
 * Holds a gallery focus index that Start resets to 0, replacing any inspector value.
 */
using UnityEngine;

public class GalleryFocusContainer : MonoBehaviour
{
    public int galleryfocus;

    void Start()
    {
        galleryfocus = 0;
    }
}
