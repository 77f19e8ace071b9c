/*
 * Turns on the avatar image and records the badge's name. The badge's image is loaded only when
 * the badge is unlocked or every badge is forced unlocked.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class AvatarData : MonoBehaviour
    {
        [SerializeField]
        SetSlotPortrait AvatarImage;
        
        public MenuButton menuButton;
        public string badgeName;

        public void Apply(Unlocks.ShopItem badge, bool unlockAll)
        {
            AvatarImage.rawImage.enabled = true;
            // Only the badge's first unlock key decides whether it counts as unlocked.
            bool unlocked = Unlocks.UnlocksSystem.Current.IsUnlocked(badge.GetUnlockKeys()[0]);
            badgeName = badge.name;
            if (unlockAll || unlocked)
            {
                var path = badge.ItemInfo.imagePath;
                // An empty image path leaves the current texture in place, even though the image
                // was already enabled above.
                if (!path.Equals(""))
                {
                    AvatarImage.SetNativeSize = false;
                    AvatarImage.SetResourceTexture(path);
                }
            }
        }
    }
}
