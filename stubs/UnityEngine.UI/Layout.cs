// Stand-in for UnityEngine.UI's layout components (Unity is not available here): they hold their settings. The layout
// passes run only through Canvas.ForceUpdateCanvases; the built-in groups place nothing, a game subclass places its
// children itself.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;
    }
}

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();

        protected readonly List<RectTransform> rectChildren = new List<RectTransform>();

        protected RectTransform rectTransform => transform as RectTransform;

        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            for (int i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i) as RectTransform;
                if (child != null && child.gameObject.activeInHierarchy)
                {
                    rectChildren.Add(child);
                }
            }
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual void SetLayoutHorizontal()
        {
        }

        public virtual void SetLayoutVertical()
        {
        }

        // Puts the child's edge pos units from the group's top-left corner along the axis (0 = x, 1 = y, down) and
        // gives it that size.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null)
            {
                return;
            }
            Vector2 topLeft = new Vector2(0f, 1f);
            rect.anchorMin = topLeft;
            rect.anchorMax = topLeft;
            Vector2 sizeDelta = rect.sizeDelta;
            Vector2 anchored = rect.anchoredPosition;
            if (axis == 0)
            {
                sizeDelta.x = size;
                anchored.x = pos + size * rect.pivot.x;
            }
            else
            {
                sizeDelta.y = size;
                anchored.y = -pos - size * (1f - rect.pivot.y);
            }
            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = anchored;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ScrollRect : UIBehaviour
    {
        public float verticalNormalizedPosition;
    }
}
