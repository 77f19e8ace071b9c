/*
 * Forwards focus on a gallery slot to the screen with navIndex, which stays -1 until SetNavIndex
 * assigns it.
 */
using UnityEngine;

namespace Melvorio
{
    public class GallerySlotSelectedAction : MenuFocusable
    {
        public GalleryScreen galleryScreenRef;

        public int navIndex = -1;

        public override void OnFocus()
        {
            galleryScreenRef.OnSelectedGallerySlot(navIndex);
        }
    }
}
