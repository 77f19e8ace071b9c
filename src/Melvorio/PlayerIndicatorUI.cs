/*
 * Drives one player's overhead label. It tints the three label variants with a given color, then
 * shows exactly one of them: the online name, the local player tag with this slot's number, or the
 * CPU tag. Visibility of the whole marker is switched separately through SetVisible, which toggles
 * the show object.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Melvorio
{
    public class PlayerIndicatorUI : MonoBehaviour
    {
        [SerializeField]
        private GameObject show;

        [SerializeField]
        private GameObject whenPlayer;

        [SerializeField]
        private GameObject whenCPU;

        [SerializeField]
        private GameObject whenOnline;

        [SerializeField]
        private MenuPlatformTextDecorator onlineName;

        [SerializeField]
        private int id;

        /// <summary>
        /// Each of the three objects must carry a TextMeshProUGUI on itself and a RawImage on
        /// itself or a child. Otherwise the tinting lines throw before any visibility changes.
        /// </summary>
        public void SetPlayer(bool player, GameSetup.PlayerSetting ps, Color color)
        {
            whenPlayer.GetComponent<TextMeshProUGUI>().color = color;
            whenCPU.GetComponent<TextMeshProUGUI>().color = color;
            whenOnline.GetComponent<TextMeshProUGUI>().color = color;
            whenPlayer.GetComponentInChildren<RawImage>().color = color;
            whenCPU.GetComponentInChildren<RawImage>().color = color;
            whenOnline.GetComponentInChildren<RawImage>().color = color;

            bool goingOnline = false;
            // The online branch needs a wired-up onlineName decorator and extension data whose
            // OnlineData is an IOnlinePlayerData. Anything else falls through to the local
            // player/CPU choice below.
            if (onlineName != null)
            {
                if (ps.extData is GameSetup.IPlayerExtData pext)
                {
                    if (pext.OnlineData is GameSetup.IOnlinePlayerData pdata)
                    {
                        whenPlayer.SetActive(false);
                        whenCPU.SetActive(false);
                        whenOnline.SetActive(true);
                        // Passes the player's name and platform along with the local platform's
                        // name taken from SlapNet.
                        onlineName.SetString(pext.Name, pdata.Platform, SlapNetwork.SlapNet.GetPlatform().PlatformName);
                        goingOnline = true;
                    }
                }
            }

            if (!goingOnline)
            {
                if (player)
                {
                    // The label is the localized abbreviation with the serialized id appended; for
                    // example, id 2 gives the abbreviation followed by "2". It is rewritten only
                    // when a human player is shown.
                    whenPlayer.GetComponent<TMPro.TMP_Text>().text = Localization.abbr_player + id.ToString();
                }

                whenPlayer.SetActive(player);
                whenCPU.SetActive(!player);
                whenOnline.SetActive(false);
            }
        }

        public void SetVisible(bool v)
        {
            show.SetActive(v);
        }
    }
}
