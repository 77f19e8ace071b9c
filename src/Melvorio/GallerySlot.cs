/*
 * Sets up one picture slot in a gallery grid: a thumbnail loaded from the picture's resource path,
 * a lock icon, and a press callback that hands the slot back to the GalleryScreen. The slot counts
 * as accessible when the first unlock key of the image's shop item is unlocked, or when unlockAll
 * is set. Only then are the thumbnail, the press action and the lock state configured. Focus is
 * handled by a separate GallerySlotSelectedAction, which reports the index from SetNavIndex to the
 * same screen.
 */
using UnityEngine;

namespace Melvorio
{
    public class GallerySlot : MonoBehaviour
    {
        [HideInInspector]public GalleryMetaData.GalleryPictureData galleryPictureData;
        [SerializeField] private GameObject lockIcon = null;
        [SerializeField] private SetSlotPortrait thumbnail = null;
        [SerializeField] private MenuActionFunc onPressed = null;
        [SerializeField] private GallerySlotSelectedAction onSelectedAction = null;

        public void Initialize(GalleryMetaData.GalleryPictureData galleryPictureData, Unlocks.ShopItem image, GalleryScreen galleryScreen, bool unlockAll, bool setNativeSize = true)
        {
            // With native sizing off, the thumbnail is pinned to a fixed 605 by 352 size instead
            // of taking the texture's own size.
            if(!setNativeSize)
            {
                thumbnail.SetNativeSize = setNativeSize;
                thumbnail.rawImage.rectTransform.sizeDelta = new Vector2(605, 352);
            }
            
            this.galleryPictureData = galleryPictureData;
            
            // A slot that is not accessible skips all three setup steps, so its lock icon,
            // thumbnail visibility and press action keep whatever state the prefab gives them.
            if (Unlocks.UnlocksSystem.Current.IsUnlocked(image.GetUnlockKeys()[0]) || unlockAll)
            {
                SetupThumbnailImage(galleryPictureData);
                
                onPressed.Func = (a) => { galleryScreen.OnPressedGallerySlot(this); };

                SetupLock(galleryPictureData);

            }

            // This is assigned whether or not the item is unlocked, so a locked slot can still
            // report focus to the screen.
            onSelectedAction.galleryScreenRef = galleryScreen;
        }

        public void SetNavIndex(int index)
        {
            onSelectedAction.navIndex = index;
        }

        private void SetupLock(GalleryMetaData.GalleryPictureData galleryPictureData)
        {
            // Visibility follows the picture data's own Unlocked flag, not the unlock-system check
            // in Initialize, and exactly one of the lock icon and thumbnail ends up active.
            if (galleryPictureData.Unlocked)
            {
                lockIcon.gameObject.SetActive(false);
                thumbnail.gameObject.SetActive(true);
            }
            else
            {
                lockIcon.gameObject.SetActive(true);
                thumbnail.gameObject.SetActive(false);
            }
        }

        private void SetupThumbnailImage(GalleryMetaData.GalleryPictureData galleryPictureData)
        {
            thumbnail.SetResourceTexture(galleryPictureData.ThumbnailPath);
        }

    }
}
