/*
 * Loads controller profiles and starts keyboard and GameCube input. It then creates, once, a
 * persistent GameObject whose Update refreshes and polls every controller each frame.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Starts the input devices and keeps Controllers polled once a frame.
    /// </summary>
    public static class StartControllers
    {
        static ControllersUpdater updater;

        public static void StartAll()
        {
            GenericControllerProfilesLoader.LoadProfiles();
            KeyboardController.StartKeyboard();
            WindowsGameCubeControllers.UpdateRegisteredGameCubeControllers();
            // Calling StartAll again restarts the devices but reuses the single updater.
            if (updater == null)
            {
                GameObject go = new GameObject("Controllers");
                Object.DontDestroyOnLoad(go);
                updater = go.AddComponent<ControllersUpdater>();
            }
        }
    }

    public class ControllersUpdater : MonoBehaviour
    {
        void Update()
        {
            // Inputs are updated before controllers are polled within each frame.
            Controllers.UpdateInputs();
            Controllers.PollAllControllers();
        }
    }
}
