// Stand-in for UnityEngine's Input (Unity is not available here): reads the keyboard, mouse and axes that the host feeds through UnityStandIn.InputFeed; nothing is pressed otherwise.
using UnityStandIn;

namespace UnityEngine
{
    public static class Input
    {
        public static Vector3 mousePosition => InputFeed.mousePosition;

        public static bool GetKey(KeyCode key)
        {
            return InputFeed.keys.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return InputFeed.downAt.TryGetValue(key, out double at) && at == Time.unscaledNow;
        }

        public static float GetAxis(string axisName)
        {
            return InputFeed.axes.TryGetValue(axisName, out float value) ? value : 0f;
        }

        public static bool GetMouseButton(int button)
        {
            return InputFeed.mouseButtons.Contains(button);
        }
    }
}
