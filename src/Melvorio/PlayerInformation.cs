/*
 * Fills one player card. It looks up the avatar image path by index in the menu system's badge
 * unlock list and shows the name. For competitive, non-spectator entries it shows the rating. On
 * results screens it also reveals the ranking animation, turned 180 degrees for a non-winner.
 */
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class PlayerInformation : MonoBehaviour
    {
        [SerializeField]
        SetSlotPortrait avatar;
        public SetSlotPortrait Avatar { get => avatar; set => avatar = value; }

        [SerializeField]
        TextMeshProUGUI playerName;

        [SerializeField]
        TextMeshProUGUI playerRank;

        [SerializeField]
        RectTransform rankingAnim;


        public void SetPlayerInformation(int _avatar, string _name, long _rank, bool isCompetitive = true, bool isResults = false, bool isWinner = true, bool isSpectator = false)
        {
            MenuSystem menu = FindObjectOfType<MenuSystem>();
            if (menu != null)
            {
                // _avatar indexes GetItems() directly, so it must be within that list's range.
                string avatarPath = menu.BadgeUnlocks.GetItems()[_avatar].ItemInfo.imagePath;
                // An empty path leaves the avatar's current texture in place.
                if (!avatarPath.Equals("")) 
                {
                    avatar.SetNativeSize = false;
                    avatar.SetResourceTexture(avatarPath);
                }

            }
            else
            {
                Debug.LogError("Error: Menu System not found");
            }
            playerName.text = _name;
            if (isCompetitive && !isSpectator)
            {
                playerRank.text = Localization.online_rating + " " + _rank;
                // Resizes the rank label's rect to the preferred size of the new rating text.
                playerRank.GetComponent<RectTransform>().sizeDelta = playerRank.GetPreferredValues();
                playerRank.ForceMeshUpdate();
                if (isResults)
                {
                    rankingAnim.gameObject.SetActive(true);
                    if (!isWinner)
                    {
                        rankingAnim.transform.eulerAngles = new Vector3(0, 0, 180);
                    }
                }
            }
            else
            {
                playerRank.text = "";
            }
        }
    }
}
