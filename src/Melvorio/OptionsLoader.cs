/*
 * On Start, initializes the options system, then has the assigned start script update its load
 * localization.
 */
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class OptionsLoader : MonoBehaviour
    {
        [SerializeField]
        private GameStartScript startScript;

        private void Start()
        {
            OptionsSystem.InitOptions();

            if (startScript != null)
            {
                startScript.UpdateLoadLocalization();
            }
        }

    }
}
