/*
 * Base class for menu elements. It holds focus children and forced direction neighbours, defines
 * empty virtual hooks for open, close, update, input and mouse events, and does mouse hit testing.
 * Hit testing takes the four world corners of the element's RectTransform, or a box built from
 * extentsXYXY around the position when there is none. It then scales, shears and shifts those
 * corners, converts them to screen space, and checks the mouse point against every edge. All
 * instances share one static corner array, so each result stays valid only until the next corner
 * query.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class MenuUpdatable : MonoBehaviour
    {
        /// <summary>
        /// Distances from the position: x right, y up, z left, w down. They are used for hit
        /// testing only when the object has no RectTransform, and for the red gizmo.
        /// </summary>
        public Vector4 extentsXYXY;
        public MenuFocusable[] focus;
        public bool flowFromCenter;
        public MenuUpdatable ForcedLeftMenuUpdatable;
        public MenuUpdatable ForcedRightMenuUpdatable;
        public MenuUpdatable ForcedDownMenuUpdatable;
        public MenuUpdatable ForcedUpMenuUpdatable;
        [SerializeField]
        private RectTransform _logicalRect;
        private RectTransform clickTransform;
        public bool _setAsLastSibling;

        [SerializeField]
        private Vector2 _shear = Vector2.zero;
        [SerializeField]
        private Vector2 _shearOffset = Vector2.zero;
        [SerializeField]
        private Vector2 _rectScale = Vector2.one;
        [SerializeField]
        private Vector2 _rectScaleOffset = Vector2.zero;
        [SerializeField]
        private Vector2 _rectShift = Vector2.zero;

        /// <summary>
        /// One buffer shared by every instance. GetCorners and the transforms below all write into
        /// it in place.
        /// </summary>
        private static Vector3[] gWorldCorners = new Vector3[4];

        /// <summary>
        /// A serialized rect takes priority; otherwise this object's own transform is used if it is
        /// a RectTransform. Hit testing uses ClickRect, not this property.
        /// </summary>
        public RectTransform Rect
        {
            get
            {
                if (_logicalRect == null)
                {
                    _logicalRect = transform as RectTransform;
                }
                return _logicalRect;
            }
        }

        private RectTransform ClickRect
        {
            get
            {
                if (clickTransform == null)
                {
                    clickTransform = transform as RectTransform;
                }
                return clickTransform;
            }
        }

        /// <summary>
        /// Returns false and leaves the corners untouched when this object has no RectTransform.
        /// </summary>
        public bool GetWorldCorners(Vector3[] corners)
        {
            var rect = ClickRect;
            if (rect != null)
            {
                rect.GetWorldCorners(corners);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The fallback extents are x right, y up, z left, w down, in the order bottom-left,
        /// top-left, top-right, bottom-right. For example, pos (0,0) with extents (2,1,3,1) gives
        /// (-3,-1), (-3,1), (2,1), (2,-1).
        /// </summary>
        private Vector3[] GetCorners()
        {
            // Returns the shared array itself, not a copy.
            if (GetWorldCorners(gWorldCorners))
            {
                return gWorldCorners;
            }

            // Fall back to the configured extents around the transform position
            Vector3 pos = transform.position;
            Vector3 right = Vector3.right * extentsXYXY.x;
            Vector3 left = Vector3.left * extentsXYXY.z;
            Vector3 up = Vector3.up * extentsXYXY.y;
            Vector3 down = Vector3.down * extentsXYXY.w;

            gWorldCorners[0] = pos + left + down;
            gWorldCorners[1] = pos + left + up;
            gWorldCorners[2] = pos + right + up;
            gWorldCorners[3] = pos + right + down;
            return gWorldCorners;
        }

        /// <summary>
        /// Averages the points; for example, (0,0), (0,2), (2,2) and (2,0) give (1,1).
        /// </summary>
        private static Vector3 Center(Vector3[] pts)
        {
            Vector3 sum = pts[0];
            for (int i = 1; i < pts.Length; i++)
            {
                sum += pts[i];
            }
            return sum / pts.Length;
        }

        /// <summary>
        /// The pivot is the centre moved by minus the offset, so a zero offset shears around the
        /// centre.
        /// </summary>
        private static Vector3[] ShearPoints(Vector3[] pts, Vector2 shear, Vector2 off)
        {
            Vector3 pivot = Center(pts);
            pivot.x -= off.x;
            pivot.y -= off.y;

            for (int i = pts.Length - 1; i >= 0; i--)
            {
                Vector3 local = pts[i] - pivot;
                local.x += local.y * shear.x;
                // y uses the x value that was already sheared, so the two shears compound. Shear
                // (1,1) moves local (0,1) to x 1 and then to y 2.
                local.y += local.x * shear.y;
                pts[i] = local + pivot;
            }
            return pts;
        }

        /// <summary>
        /// For example, scale (2,1) with centre (1,1) moves the corner (0,0) to (-1,0).
        /// </summary>
        private static Vector3[] ScalePoints(Vector3[] pts, Vector2 scale, Vector2 off)
        {
            Vector3 pivot = Center(pts);
            pivot.x -= off.x;
            pivot.y -= off.y;

            for (int i = pts.Length - 1; i >= 0; i--)
            {
                Vector3 local = pts[i] - pivot;
                local.x *= scale.x;
                local.y *= scale.y;
                pts[i] = local + pivot;
            }
            return pts;
        }

        private Vector3[] GetFinalCorners()
        {
            Vector3[] corners = GetCorners();

            // Both zero and one skip scaling. A scale with only one zero component is still
            // applied and flattens that axis.
            if (_rectScale != Vector2.zero && _rectScale != Vector2.one)
            {
                corners = ScalePoints(corners, _rectScale, _rectScaleOffset);
            }

            if (_shear != Vector2.zero)
            {
                corners = ShearPoints(corners, _shear, _shearOffset);
            }

            if (_rectShift != Vector2.zero)
            {
                // The shift's z stays zero, and it is applied after scaling and shearing.
                Vector3 shift = _rectShift;
                for (int i = 0; i < corners.Length; i++)
                {
                    corners[i] = corners[i] + shift;
                }
            }
            return corners;
        }

        private Vector3[] PointsToScreen(Vector3[] pts, Camera cam)
        {
            var canvas = GetComponentInParent<Canvas>();
            // Points on an overlay canvas are already screen pixels, so they pass through
            // unchanged; the scale factors are 1.
            if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                // Overlay canvases are already in screen space
                float scaleX = 1f;
                float scaleY = 1f;
                for (int i = pts.Length - 1; i >= 0; i--)
                {
                    Vector3 p = pts[i];
                    p.x *= scaleX;
                    p.y *= scaleY;
                    pts[i] = p;
                }
                return pts;
            }

            for (int i = pts.Length - 1; i >= 0; i--)
            {
                // Other canvases are projected through the given camera, which must be set.
                pts[i] = cam.WorldToScreenPoint(pts[i]);
            }
            return pts;
        }

        public virtual void MenuOpen(MenuSharedState sharedState)
        {
        }

        /// <summary>
        /// By default this forwards to the one-argument overload, so a subclass can override either
        /// one.
        /// </summary>
        public virtual void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            MenuOpen(sharedState);
        }

        public virtual void MenuClose()
        {
        }

        public virtual void MenuStateUpdate(MenuSystem.UpdContext upd)
        {
        }

        public virtual bool IsSelectable()
        {
            return true;
        }

        public virtual bool ConsumeInput(MenuSystem.UpdContext upd, MenuInputEvent ev)
        {
            return false;
        }

        public virtual bool ConsumeMouseMove(MenuSystem.UpdContext upd, Vector2 P, Camera cam)
        {
            return false;
        }

        public virtual bool ConsumeMouseClick(MenuSystem.UpdContext upd, Vector2 P, Camera cam)
        {
            return false;
        }

        // Point-in-convex-polygon test against the screen space corners
        public bool IsMouseOver(Vector2 P, Camera cam)
        {
            Vector3[] pts = PointsToScreen(GetFinalCorners(), cam);
            int count = pts.Length;

            // Each edge's normal, (edge.y, -edge.x), points inward for corners ordered
            // bottom-left, top-left, top-right, bottom-right on screen. A point on an edge counts
            // as inside. For the box (0,0)-(2,2), the edge from (2,0) to (0,0) has normal (0,1)
            // and limit 0, so (1,1) passes it.
            for (int i = 0, prev = count - 1; i < count; prev = i++)
            {
                Vector3 edge = pts[i] - pts[prev];
                Vector2 normal = new Vector2(edge.y, -edge.x).normalized;
                float limit = Vector2.Dot((Vector2)pts[i], normal);
                if (Vector2.Dot(P, normal) < limit)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The base class adds only itself when hit. Overrides can add other elements to the shared
        /// result list.
        /// </summary>
        public virtual void GetMouseOver(Vector2 P, Camera cam, List<MenuUpdatable> result)
        {
            if (IsMouseOver(P, cam))
            {
                result.Add(this);
            }
        }

        public virtual void MenuVisUpdate(MenuSharedState sharedState)
        {
        }

        /// <summary>
        /// With _setAsLastSibling set, this object moves to the end of its parent's children, which
        /// draws it above its siblings. A MenuButton on the same object is required.
        /// </summary>
        public virtual void OnFocus()
        {
            if (_setAsLastSibling)
            {
                GetComponent<MenuButton>().gameObject.transform.SetAsLastSibling();
            }

            foreach (var f in focus)
            {
                f.OnFocus();
            }
        }

        public virtual void LoseFocus()
        {
            foreach (var f in focus)
            {
                f.LostFocus();
            }
        }

        /// <summary>
        /// Unlike the hit-test fallback, the gizmo scales the extents by lossyScale.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (extentsXYXY != Vector4.zero)
            {
                Vector2 pos = transform.position;
                Vector2 scale = transform.lossyScale;
                GizmosUtility.DrawBox(
                    pos + new Vector2(-extentsXYXY.z, extentsXYXY.y) * scale,
                    pos + new Vector2(extentsXYXY.x, -extentsXYXY.w) * scale,
                    Color.red,
                    true);
            }
        }

        /// <summary>
        /// Draws the final corners in world space, before any screen conversion, joining each
        /// corner to the previous one.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Vector3[] corners = GetFinalCorners();
            Gizmos.color = Color.green;

            for (int i = 0, prev = corners.Length - 1; i < corners.Length; prev = i++)
            {
                Gizmos.DrawLine(corners[i], corners[prev]);
            }
        }
    }
}
