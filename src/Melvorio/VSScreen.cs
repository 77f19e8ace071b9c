/*
 * Fills the versus screen's player slots from either local player data or an online match list.
 * The local version needs at least as many players as there are slots. It raises the VO versus
 * event and, one second later, plays the icon animation and sound. The online version gives slots
 * past the end of the list null and plays no animation or sound.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Melvorio
{
    public class VSScreen : MonoBehaviour
    {
        public VersusPlayerSlot[] versusPlayerSlots;


        public Animator VersusIconAnimator;
        public UISoundTrigger versusSoundTrigger;


        public void Setup(GameSetup.PlayerData[] playerDataList)
        {
            for (int i = 0; i < versusPlayerSlots.Length; i++)
            {
                versusPlayerSlots[i].Setup(playerDataList[i]);
            }
            
            // Invoke finds the method by its string name, so renaming PlayVersusIconAnimation
            // would silently stop this call.
            Invoke("PlayVersusIconAnimation", 1f);
            GameVOSystem.Instance.EventsHandler.OnVersusScreen(playerDataList);
        }
        public void Setup(List<OnlineMatchInfoListItem> onlineMatchInfoList)
        {
            for (int i = 0; i < versusPlayerSlots.Length; i++)
            {
                VersusPlayerSlot slot = versusPlayerSlots[i];
                
                if (onlineMatchInfoList.Count > i)
                {
                    slot.Setup(onlineMatchInfoList[i]);
                }
                else
                {
                    slot.Setup(null);
                }
            }
        }
        
        public void PlayVersusIconAnimation()
        {
            if(VersusIconAnimator != null)
            {
                // Restarts the "Appear" state on layer 0 from time zero, even if it is already
                // playing.
                VersusIconAnimator.PlayInFixedTime("Appear", 0, 0);
                
            }
            
            if (versusSoundTrigger != null)
            {
                versusSoundTrigger.PlaySound();
            }
        }
    }
}
