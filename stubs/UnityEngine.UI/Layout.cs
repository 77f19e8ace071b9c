// Stand-in for UnityEngine.UI's layout components (Unity is not available here): they hold their settings. The layout
// passes run as Unity runs them: before a frame is drawn, for each group that was enabled or whose active children or
// size changed since its last layout, and for all groups on Canvas.ForceUpdateCanvases. The horizontal and vertical
// groups place their active children in sibling order along their axis, each at its own size, from the padding on,
// with the spacing between them (upper-left alignment, neither controlling nor expanding the children's sizes).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityStandIn;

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

        // What the last layout placed: the active children in order and the group's size; null when the group is
        // enabled, so that it lays out again.
        RectTransform[] laidOut;
        Vector2 laidOutSize;

        void OnEnable()
        {
            laidOut = null;
        }

        // The passes in Unity's order.
        internal void Rebuild()
        {
            CalculateLayoutInputHorizontal();
            SetLayoutHorizontal();
            CalculateLayoutInputVertical();
            SetLayoutVertical();
            laidOut = rectChildren.ToArray();
            laidOutSize = Size();
        }

        Vector2 Size() => rectTransform == null ? Vector2.zero : new Vector2(rectTransform.rect.width, rectTransform.rect.height);

        bool Changed()
        {
            if (laidOut == null || Size() != laidOutSize)
            {
                return true;
            }
            int i = 0;
            foreach (Transform child in transform)
            {
                if (child is RectTransform && child.gameObject.activeInHierarchy && (i >= laidOut.Length || laidOut[i++] != child))
                {
                    return true;
                }
            }
            return i != laidOut.Length;
        }

        // Before a frame is drawn: the active groups whose layout is out of date.
        internal static void RebuildChanged()
        {
            foreach (LayoutGroup g in Loop.behaviours.OfType<LayoutGroup>().ToArray())
            {
                if (g.isActiveAndEnabled && g.Changed())
                {
                    g.Rebuild();
                }
            }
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

        // Along the group's own axis the children follow each other from the padding on, spacing apart; across it
        // each starts at the padding.
        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float pos = axis == 0 ? padding.left : padding.top;
            foreach (RectTransform child in rectChildren)
            {
                float size = axis == 0 ? child.rect.width : child.rect.height;
                SetChildAlongAxis(child, axis, pos, size);
                if (axis == (isVertical ? 1 : 0))
                {
                    pos += size + spacing;
                }
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);

        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);

        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class ScrollRect : UIBehaviour
    {
        public float verticalNormalizedPosition;
    }
}
