// Host-facing feed for the UnityEngine.Input stand-in (Unity is not available here): the host or a test sets keys, mouse and axes.
using System.Collections.Generic;
using UnityEngine;

namespace UnityStandIn
{
    public static class InputFeed
    {
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        internal static readonly Dictionary<KeyCode, double> downAt = new Dictionary<KeyCode, double>();
        internal static readonly HashSet<int> mouseButtons = new HashSet<int>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        internal static Vector3 mousePosition;

        // A press counts for GetKeyDown during the frame in which it is fed, or, fed between frames, during the next
        // frame. Time.unscaledNow is fixed within a frame and advances when the frame ends, so it marks that frame.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && keys.Add(key))
            {
                downAt[key] = Time.unscaledNow;
            }
            else if (!down)
            {
                keys.Remove(key);
            }
        }

        public static void SetMousePosition(Vector3 p)
        {
            mousePosition = p;
        }

        public static void SetMouseButton(int button, bool down)
        {
            if (down)
            {
                mouseButtons.Add(button);
            }
            else
            {
                mouseButtons.Remove(button);
            }
        }

        public static void SetAxis(string name, float value)
        {
            axes[name] = value;
        }

        public static void Reset()
        {
            keys.Clear();
            downAt.Clear();
            mouseButtons.Clear();
            axes.Clear();
            mousePosition = Vector3.zero;
        }
    }
}
