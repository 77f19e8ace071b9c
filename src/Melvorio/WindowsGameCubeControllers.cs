/*
 * On Windows builds and in the Windows editor, makes four native controller objects with indices 0
 * to 3 once, applies their defaults and registers them with Controllers; later calls register the
 * same four again.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Melvorio
{
    public class WindowsGameCubeControllers
    {
        static WinGCNativeController[] usbcontrollers;
        public static WinGCNativeController[] UpdateRegisteredGameCubeControllers()
        {
            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                if (usbcontrollers == null)
                {
                    usbcontrollers = new WinGCNativeController[4];
                    for (int i = 0; i < usbcontrollers.Length; ++i)
                    {
                        usbcontrollers[i] = new WinGCNativeController(i);
                        usbcontrollers[i].AssignDefaults();
                        Controllers.RegisterController(usbcontrollers[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < usbcontrollers.Length; ++i)
                    {
                        // RegisterController ignores ones already listed, so this only restores
                        // controllers removed by unregistering or ClearControllers.
                        Controllers.RegisterController(usbcontrollers[i]);
                    }
                }
            }
            // On other platforms nothing is created, so the result is null.
            return usbcontrollers;
        }
    }
}
