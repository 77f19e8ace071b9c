/*
 * Shows the input icon for one move: Initialize takes a MoveInput and activates the single
 * GameObject assigned to it. There are seventeen icon objects in three groups: seven light, seven
 * strong and three special. Nothing here deactivates an object, so only one shows if all of them
 * start inactive in the prefab. A MoveInput value with no matching case activates nothing.
 */
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class MoveButtonControl : MonoBehaviour
    {
        /// <summary>
        /// Ground light-attack icons; each must be assigned in the Inspector for its case to work.
        /// </summary>
        [SerializeField] GameObject LightNeutral = null;
        [SerializeField] GameObject LightUp = null;
        [SerializeField] GameObject LightDown = null;

        /// <summary>
        /// Air and running variants of the light attack.
        /// </summary>
        [SerializeField] GameObject LightNeutralAir = null;
        [SerializeField] GameObject LightUpAir = null;
        [SerializeField] GameObject LightDownAir = null;
        [SerializeField] GameObject LightRunning = null;
        
        /// <summary>
        /// Strong-attack icons, laid out like the light group.
        /// </summary>
        [SerializeField] GameObject StrongNeutral = null;
        [SerializeField] GameObject StrongUp = null;
        [SerializeField] GameObject StrongDown = null;

        [SerializeField] GameObject StrongNeutralAir = null;
        [SerializeField] GameObject StrongUpAir = null;
        [SerializeField] GameObject StrongDownAir= null;
        [SerializeField] GameObject StrongRunning= null;

        /// <summary>
        /// Special moves have only neutral, up and down icons, with no air or running variants.
        /// </summary>
        [SerializeField] GameObject SpecialNeutral= null;
        [SerializeField] GameObject SpecialUp= null;
        [SerializeField] GameObject SpecialDown= null;

        public void Initialize(MovesMetaData.MoveInput moveInput)
        {
            SetupImage(moveInput);
        }

        void SetupImage(MovesMetaData.MoveInput moveInput)
        {
            // Each case activates only its own object and turns nothing off, so repeated calls
            // leave earlier icons active.
            switch (moveInput)
            {

                case MovesMetaData.MoveInput.SpecialNeutral:
                    SpecialNeutral.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.SpecialUp:
                    SpecialUp.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.SpecialDown:
                    SpecialDown.SetActive(true);
                    break;
                
                
                case MovesMetaData.MoveInput.StrongNeutral:
                    StrongNeutral.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.StrongUp:
                    StrongUp.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.StrongDown:
                    StrongDown.SetActive(true);
                    break;
                
                
                case MovesMetaData.MoveInput.StrongNeutralAir:
                    StrongNeutralAir.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.StrongUpAir:
                    StrongUpAir.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.StrongDownAir:
                    StrongDownAir.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.StrongRunning:
                    StrongRunning.SetActive(true);
                    break;
                
                
                case MovesMetaData.MoveInput.LightNeutral:
                    LightNeutral.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.LightUp:
                    LightUp.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.LightDown:
                    LightDown.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.LightNeutralAir:
                    LightNeutralAir.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.LightUpAir:
                    LightUpAir.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.LightDownAir:
                    LightDownAir.SetActive(true);
                    break;
                
                case MovesMetaData.MoveInput.LightRunning:
                    LightRunning.SetActive(true);
                    break;
                
            }
        }
    }
}
