// Stand-in for UnityEngine's Canvas (Unity is not available here): holds its settings; nothing is drawn.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;

        // Runs the layout passes of every active layout group.
        public static void ForceUpdateCanvases()
        {
            LayoutGroup[] groups = Object.FindObjectsOfType<LayoutGroup>();
            foreach (LayoutGroup g in groups)
            {
                if (g.isActiveAndEnabled)
                {
                    g.Rebuild();
                }
            }
        }
    }
}
