/*
 * Finds the scene's MenuSharedState on Awake, stores it in the public field, and calls the input
 * check once per frame.
 */
using UnityEngine;

namespace Melvorio
{
    public class SwitchDebugMenu : MonoBehaviour
    {
        public MenuSharedState sharedState;



        private void Awake()
        {
            sharedState = FindObjectOfType<MenuSharedState>();
        }

        private void Update()
        {
            CheckInput();
        }

        private void CheckInput()
        {
        }
    }

}
