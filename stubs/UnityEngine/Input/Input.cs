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

        // The characters typed this frame: the letter, digit and space keys pressed (capitals with Shift held), '\b' for
        // Backspace and '\n' for Return.
        public static string inputString
        {
            get
            {
                bool shift = GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift);
                var typed = new System.Text.StringBuilder();
                foreach (var down in InputFeed.downAt)
                {
                    if (down.Value != Time.unscaledNow)
                    {
                        continue;
                    }
                    int k = (int)down.Key;
                    if (k >= (int)KeyCode.A && k <= (int)KeyCode.Z)
                    {
                        typed.Append(shift ? char.ToUpperInvariant((char)k) : (char)k);
                    }
                    else if (k >= (int)KeyCode.Alpha0 && k <= (int)KeyCode.Alpha9 || k == (int)KeyCode.Space || k == (int)KeyCode.Backspace)
                    {
                        typed.Append((char)k);
                    }
                    else if (k >= (int)KeyCode.Keypad0 && k <= (int)KeyCode.Keypad9)
                    {
                        typed.Append((char)('0' + k - (int)KeyCode.Keypad0));
                    }
                    else if (down.Key == KeyCode.Return || down.Key == KeyCode.KeypadEnter)
                    {
                        typed.Append('\n');
                    }
                }
                return typed.ToString();
            }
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
