/*
 * Keeps an ordered list of child `MenuUpdatable`s with at most one selected, and forwards open,
 * close, focus, state and visual updates to them. Input goes to the selected child first;
 * unconsumed directional input then moves the selection to the nearest selectable child ahead in
 * the snapped direction, measured on world-space rect bounds. Per-item forced neighbors take
 * precedence, and optional wrap-around is available. Children join and leave through `AddFlowItem`
 * and `RemoveFlowItem`. Ones added while the flow is open are opened with the state kept from the
 * last `MenuOpen`. With `rememberPosition`, the selected index is saved to and restored from
 * shared state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class MenuInputFlow : MenuUpdatable
    {
        /// <summary>
        /// Screen directions for forced-neighbor lookup; `None` means no forced neighbor applies.
        /// </summary>
        public enum Direction
        {
            None,
            Left,
            Right,
            Down,
            Up,
        }

        /// <summary>
        /// Children in registration order; the stored menu position is an index into this list, so
        /// order must stay stable between close and open.
        /// </summary>
        private List<MenuUpdatable> flowchart = new List<MenuUpdatable>();
        /// <summary>
        /// Scratch list cleared and refilled on each mouse click.
        /// </summary>
        private List<MenuUpdatable> mouseList = new List<MenuUpdatable>();

        /// <summary>
        /// When set, a failed move along that axis retries from a point shifted 10000 units behind
        /// the start, so the selection wraps to the far side.
        /// </summary>
        public bool autoFlowLoopVertical;
        public bool autoFlowLoopHorizontal;

        /// <summary>
        /// `positionId` keys the saved index in shared state, and `positionDefault` is used when
        /// nothing is stored.
        /// </summary>
        public bool rememberPosition;
        public string positionId;
        public int positionDefault;

        /// <summary>
        /// Stops this flow from moving its selection on direction input; the selected child still
        /// sees the event.
        /// </summary>
        public bool blockDirectionInput;

        /// <summary>
        /// Static buffer shared by every instance for `GetWorldCorners`; it is read right after
        /// filling, so each call overwrites it.
        /// </summary>
        private static Vector3[] worldCorners = new Vector3[4];

        // Null if none
        MenuUpdatable currSelection;

        /// <summary>
        /// Open state and the shared state from the most recent `MenuOpen`, used to open children
        /// that are added later.
        /// </summary>
        bool isOpen;

        MenuSharedState lastState;

        public bool TryGetFocus(out MenuUpdatable focus)
        {
            if (currSelection != null)
            {
                focus = currSelection;
                return true;
            }

            focus = null;
            return false;
        }

        /// <summary>
        /// Searches from a far top-left point, (-10000, 10000). The axis (1, -1) snaps to (1, 0)
        /// (see `SnapDir`), so the result is the selectable item whose near edge is closest to that
        /// corner by Manhattan distance.
        /// </summary>
        public MenuUpdatable GetTopItem()
        {
            return GetNextAlongAxis(null, new Vector2(-10000, 10000), new Vector2(1, -1));
        }

        public MenuUpdatable GetCurrent()
        {
            return currSelection;
        }

        public int GetCurrentIndex()
        {
            // -1 when nothing is selected.
            return flowchart.IndexOf(currSelection);
        }

        public int GetFlowchartCount()
        {
            return flowchart.Count;
        }

        /// <summary>
        /// Duplicates are ignored. An item joining an open, active flow is opened at once with
        /// `lastState` and given the focus state that matches the current selection, so it looks
        /// the same as items present at open.
        /// </summary>
        public void AddFlowItem(MenuUpdatable item)
        {
            if (!flowchart.Contains(item))
            {
                flowchart.Add(item);
                if (isOpen && gameObject.activeInHierarchy)
                {
                    item.MenuOpen(lastState);
                    if (GetCurrent() == item)
                    {
                        item.OnFocus();
                    }
                    else
                    {
                        item.LoseFocus();
                    }
                }
            }
        }

        public void RemoveFlowItem(MenuUpdatable item)
        {
            // The item is dropped from the list even while this object is inactive, but focus and
            // close callbacks run only when it is active.
            if (flowchart.Remove(item) && gameObject.activeInHierarchy)
            {
                if (currSelection == item)
                {
                    item.LoseFocus();
                    currSelection = null;
                }
                if (isOpen)
                {
                    item.MenuClose();
                }
            }
        }

        /// <summary>
        /// Any out-of-range index, such as -1, clears the selection.
        /// </summary>
        void SelectIndex(int idx)
        {
            if (idx >= 0 && idx < flowchart.Count)
            {
                ChangeSelection(flowchart[idx]);
            }
            else
            {
                ChangeSelection(null);
            }
        }

        /// <summary>
        /// The old item loses focus before the new one gains it; selecting the already-selected
        /// item does nothing.
        /// </summary>
        void ChangeSelection(MenuUpdatable next)
        {
            if (next != currSelection)
            {
                var temp = currSelection;
                currSelection = next;
                if (temp != null)
                {
                    temp.LoseFocus();
                }
                if (currSelection != null)
                {
                    currSelection.OnFocus();
                }
            }
        }

        public override void MenuOpen(MenuSharedState sharedState)
        {
            isOpen = true;
            this.lastState = sharedState;
            for (int i = 0; i < flowchart.Count; ++i)
            {
                var item = flowchart[i];
                // Each child is opened and unfocused in its own try block, so one failing child is
                // logged and the rest still open.
                try
                {
                    item.MenuOpen(sharedState);
                    item.LoseFocus();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, item);
                }
            }

            if (rememberPosition)
            {
                var idx = sharedState.RetrieveMenuPosition(this.positionId, this.positionDefault);
                // Every child has just lost focus, so the selection is cleared before it is set.
                currSelection = null;
                SelectIndex(idx);
            }
        }

        public override void MenuClose()
        {
            isOpen = false;
            for (int i = 0; i < flowchart.Count; ++i)
            {
                var item = flowchart[i];
                try
                {
                    item.MenuClose();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, item);
                }
            }
            // An absent selection is saved as index 0.
            if (rememberPosition)
            {
                var idx = flowchart.IndexOf(currSelection);
                if (idx < 0) idx = 0;
                lastState.StoreMenuPosition(positionId, idx);
            }
        }

        /// <summary>
        /// True when any child is selectable; an empty flow is not selectable.
        /// </summary>
        public override bool IsSelectable()
        {
            foreach (var item in flowchart)
            {
                if (item.IsSelectable())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Focus runs parent then child, and `LoseFocus` mirrors it as child then parent.
        /// </summary>
        public override void OnFocus()
        {
            base.OnFocus();
            var curr = GetCurrent();
            if (curr != null) curr.OnFocus();
        }
        public override void LoseFocus()
        {
            var curr = GetCurrent();
            if (curr != null) curr.LoseFocus();
            base.LoseFocus();
        }

        public void SetFocus(int index)
        {
            SelectIndex(index);
        }

        /// <summary>
        /// An item not in the list only logs a warning; the selection stays as it was.
        /// </summary>
        public void SetFocus(MenuUpdatable item)
        {
            var index = flowchart.IndexOf(item);
            if(index != -1)
            {
                SetFocus(index);
            }
            else
            {
                Debug.LogWarning("Item not found in flowchar: " + item);
            }
        }

        /// <summary>
        /// Rounds the direction to the nearest multiple of 90 degrees. For (0.7, 0.2), the angle is
        /// about 0.28 rad, 0.28/1.57 rounds to 0, giving (1, 0). Mathf.Round sends halves to the
        /// even integer, so (1, -1) at -0.5 rounds to 0, also giving (1, 0). Cos and sin of the
        /// snapped angle may leave a tiny nonzero value in place of an exact 0.
        /// </summary>
        private static Vector2 SnapDir(Vector2 dir)
        {
            float angle = Mathf.Atan2(dir.y, dir.x);
            float unit = (Mathf.PI / 2);
            angle = Mathf.Round(angle / unit) * unit;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        private static float Min(float a, float b, float c, float d)
        {
            return Mathf.Min(a, Mathf.Min(b, Mathf.Min(c, d)));
        }
        private static float Max(float a, float b, float c, float d)
        {
            return Mathf.Max(a, Mathf.Max(b, Mathf.Max(c, d)));
        }

        /// <summary>
        /// Axis-aligned bounds of the rect's four world corners, so a rotated rect gets its
        /// enclosing box.
        /// </summary>
        private static void GetWorldRect(RectTransform rt, out Vector2 min, out Vector2 max)
        {
            rt.GetWorldCorners(worldCorners);
            var a = worldCorners[0];
            var b = worldCorners[1];
            var c = worldCorners[2];
            var d = worldCorners[3];
            min = new Vector2(Min(a.x, b.x, c.x, d.x), Min(a.y, b.y, c.y, d.y));
            max = new Vector2(Max(a.x, b.x, c.x, d.x), Max(a.y, b.y, c.y, d.y));
        }

        /// <summary>
        /// A zero component becomes infinity; `BoxIntersect` never reads results taken from that
        /// component.
        /// </summary>
        private static Vector2 Inverse(Vector2 V)
        {
            return new Vector2(1.0f / V.x, 1.0f / V.y);
        }

        /// <summary>
        /// Slab test of the ray P0 + t·axis against the box. `tmin` and `tmax` are where the ray
        /// enters and leaves. For a component with zero direction, the ray only hits if P0 already
        /// lies inside that slab. Example: box (0,0)-(2,2), P0 (-1,1), axis (1,0) gives x slab t in
        /// [1,3], y inside, so P = (0,1). When P0 starts inside the box (`tmin` &lt;= 0), the exit
        /// point is returned instead. A box entirely behind the ray (`tmax` &lt; 0) misses.
        /// </summary>
        private static bool BoxIntersect(Vector2 min, Vector2 max, Vector2 P0, Vector2 axis, out Vector2 P)
        {
            var inv = Inverse(axis);
            var a = Vector2.Scale(min - P0, inv);
            var b = Vector2.Scale(max - P0, inv);

            float tmin = float.NegativeInfinity;
            float tmax = float.PositiveInfinity;

            if (axis.x != 0)
            {
                tmin = Mathf.Max(tmin, Mathf.Min(a.x, b.x));
                tmax = Mathf.Min(tmax, Mathf.Max(a.x, b.x));
            }
            else if (min.x > P0.x || max.x < P0.x)
            {
                P = P0;
                return false;
            }
            if (axis.y != 0)
            {
                tmin = Mathf.Max(tmin, Mathf.Min(a.y, b.y));
                tmax = Mathf.Min(tmax, Mathf.Max(a.y, b.y));
            }
            else if (min.y > P0.y || max.y < P0.y)
            {
                P = P0;
                return false;
            }

            if (tmax >= 0 && tmax >= tmin)
            {
                if (tmin > 0)
                {
                    P = P0 + axis * tmin;
                }
                else
                {
                    P = P0 + axis * tmax;
                }
                return true;
            }

            P = P0;
            return false;
        }

        /// <summary>
        /// Maps each axis component from [-1,1] to a lerp factor in [0,1]: -1 gives the min side, 0
        /// the center, 1 the max side. For example, (0,1) gives the top-center point. Unclamped, so
        /// larger components reach past the box.
        /// </summary>
        private static Vector2 PosOnBox(Vector2 min, Vector2 max, Vector2 axis)
        {
            var pos = Vector2.zero;
            pos.x = Mathf.LerpUnclamped(min.x, max.x, axis.x * 0.5f + 0.5f);
            pos.y = Mathf.LerpUnclamped(min.y, max.y, axis.y * 0.5f + 0.5f);
            return pos;
        }

        /// <summary>
        /// Start point for a move. It is the edge of the current item facing the direction, or its
        /// center when `flowFromCenter` is set. Items without a `RectTransform` use their transform
        /// position.
        /// </summary>
        private static Vector2 PosOnBox(MenuUpdatable item, Vector2 axis)
        {
            var rt = item.Rect;
            if (rt != null)
            {
                GetWorldRect(rt, out var min, out var max);
                if (item.flowFromCenter)
                {
                    return (min + max) * 0.5f;
                }
                return PosOnBox(min, max, axis);
            }
            return item.transform.position;
        }

        /// <summary>
        /// Point on a candidate measured against the start. It is where the ray from P0 hits the
        /// candidate's box, or if the ray misses, the middle of the side facing back toward the
        /// start. For example, moving right uses the left edge.
        /// </summary>
        private static Vector2 ItemPos(MenuUpdatable item, Vector2 P0, Vector2 axis)
        {
            var rt = item.Rect;
            if (rt != null)
            {
                GetWorldRect(rt, out var min, out var max);
                if (BoxIntersect(min, max, P0, axis, out var P))
                {
                    return P;
                }
                return PosOnBox(min, max, -axis);
            }
            return item.transform.position;
        }

        /// <summary>
        /// The axis is snapped first, so diagonal input picks one of four directions.
        /// </summary>
        private MenuUpdatable GetNextAlongAxis(MenuUpdatable current, Vector2 pos, Vector2 axis)
        {
            axis = SnapDir(axis);

            MenuUpdatable next = null;

            if (current != null)
            {
                // A forced neighbor set on the current item is returned directly, without the
                // distance scan or a selectability check.
                next = GetForcedDirectionMenuUpdatable(current, GetAxisDirection(axis));
            }
            if (next == null)
            {
                float minDist = float.MaxValue;

                for (int i = 0; i < flowchart.Count; ++i)
                {
                    var item = flowchart[i];
                    // Each candidate must lie strictly ahead (positive projection on the axis).
                    // The winner has the smallest Manhattan distance |dx|+|dy| from the start; on
                    // a tie the earlier item in the list is kept.
                    if (item != current && item.IsSelectable())
                    {
                        var itemPos = ItemPos(item, pos, axis);

                        var offset = itemPos - pos;

                        var proj = Vector2.Dot(axis, offset);
                        var projLength = Mathf.Abs(offset.x) + Mathf.Abs(offset.y);
                        if (proj > 0.0001f && projLength < minDist)
                        {
                            next = item;
                            minDist = projLength;
                        }
                    }
                }
            }
            return next;
        }

        private MenuUpdatable GetForcedDirectionMenuUpdatable(MenuUpdatable menuUpdatable, Direction direction)
        {
            MenuUpdatable forcedDirectionMenuUpdatable = null;
            switch (direction)
            {
                case Direction.Left:
                    forcedDirectionMenuUpdatable = menuUpdatable.ForcedLeftMenuUpdatable;
                    break;
                case Direction.Right:
                    forcedDirectionMenuUpdatable = menuUpdatable.ForcedRightMenuUpdatable;
                    break;
                case Direction.Down:
                    forcedDirectionMenuUpdatable = menuUpdatable.ForcedDownMenuUpdatable;
                    break;
                case Direction.Up:
                    forcedDirectionMenuUpdatable = menuUpdatable.ForcedUpMenuUpdatable;
                    break;
                default:
                    break;
            }

            return forcedDirectionMenuUpdatable;
        }

        /// <summary>
        /// Returns the single direction of a snapped axis. If both components were set, the
        /// vertical one would win since it is checked last.
        /// </summary>
        private Direction GetAxisDirection(Vector2 axis)
        {
            // Truncating to int drops the tiny cos/sin residue left by `SnapDir`, so only the
            // snapped component counts.
            axis = new Vector2((int)axis.x, (int)axis.y);

            Direction direction = Direction.None;


            //horizontal
            if (axis.x > 0)
            {
                direction = Direction.Right;
            }
            else if (axis.x < 0)
            {
                direction = Direction.Left;
            }

            //vertical
            if (axis.y > 0)
            {
                direction = Direction.Up;
            }
            else if (axis.y < 0)
            {
                direction = Direction.Down;
            }


            return direction;
        }

        /// <summary>
        /// Picks the top item; if none qualifies, it falls back to index 0, which may be an
        /// unselectable item, or null when the list is empty.
        /// </summary>
        private void SelectAny()
        {
            var dir = new Vector2(-10000, 10000);
            var top = GetNextAlongAxis(null, dir, new Vector2(1, -1));
            if (top != null)
            {
                ChangeSelection(top);
            }
            else
            {
                SetFocus(0);
            }
        }

        public void EnsureSelection()
        {
            if (currSelection == null)
            {
                this.SelectAny();
            }
        }

        /// <summary>
        /// A missing selection is filled lazily here, so the first input always has a target when
        /// children exist.
        /// </summary>
        public override bool ConsumeInput(MenuSystem.UpdContext upd, MenuInputEvent ev)
        {
            if (currSelection == null)
            {
                if (flowchart.Count > 0)
                {
                    SelectAny();
                }
            }
            // The selected child gets first refusal; only input it leaves unconsumed can move the
            // selection.
            if (currSelection != null && currSelection.ConsumeInput(upd, ev))
            {
                return true;
            }

            if (!blockDirectionInput && ev.PeekDirection(out var axis))
            {
                // With no selection, the search starts from (0, 10000), far above the items.
                var curr = (currSelection != null) ? PosOnBox(currSelection, axis) : Vector2.up * 10000;
                var next = GetNextAlongAxis(currSelection, curr, axis);
                if (next == null)
                {
                    // Wrap example: pressing right from an item with x = 300 retries from x = 300
                    // - 10000 = -9700, which finds the leftmost item ahead. The current item is
                    // still excluded.
                    if (autoFlowLoopHorizontal || autoFlowLoopVertical)
                    {
                        if (autoFlowLoopHorizontal)
                        {
                            curr.x -= axis.x * 10000;
                        }
                        if (autoFlowLoopVertical)
                        {
                            curr.y -= axis.y * 10000;
                        }
                        next = GetNextAlongAxis(currSelection, curr, axis);
                    }
                }
                if (next != null)
                {
                    // The direction is consumed only when the selection actually moves; otherwise
                    // false lets an outer handler use it.
                    ev.ConsumeDirection(out var _);
                    ChangeSelection(next);

                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Children are asked from last to first.
        /// </summary>
        public override void GetMouseOver(Vector2 P, Camera cam, List<MenuUpdatable> result)
        {
            for (int i = flowchart.Count - 1; i >= 0; i--)
            {
                flowchart[i].GetMouseOver(P, cam, result);
            }
        }

        /// <summary>
        /// Collects the hovered children, then offers each, from the end of `mouseList` backward, a
        /// `MenuInputEvent` built with `any: true`. It stops at the first that consumes it.
        /// </summary>
        public override bool ConsumeMouseClick(MenuSystem.UpdContext upd, Vector2 P, Camera cam)
        {
            mouseList.Clear();
            for (int i = flowchart.Count - 1; i >= 0; i--)
            {
                flowchart[i].GetMouseOver(P, cam, mouseList);
            }
            if (mouseList.Count > 0)
            {
                var ev = new MenuInputEvent(any: true);
                for (int i = mouseList.Count - 1; i >= 0; i--)
                {
                    if (mouseList[i].ConsumeInput(upd, ev))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only the selected child gets state updates; a missing selection is filled first.
        /// </summary>
        public override void MenuStateUpdate(MenuSystem.UpdContext upd)
        {
            if (currSelection == null)
            {
                if (flowchart.Count > 0)
                {
                    SelectAny();
                }
            }
            if (currSelection != null)
            {
                currSelection.MenuStateUpdate(upd);
            }
        }

        /// <summary>
        /// Unlike state updates, every child gets a visual update, selected or not.
        /// </summary>
        public override void MenuVisUpdate(MenuSharedState sharedState)
        {
            for (int i = 0; i < flowchart.Count; ++i)
            {
                flowchart[i].MenuVisUpdate(sharedState);
            }
            base.MenuVisUpdate(sharedState);
        }

        private void OnDrawGizmos()
        {

        }
    }
}
