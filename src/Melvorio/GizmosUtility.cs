// The game's editor-gizmo drawing helpers, built on UnityEngine.Gizmos (which draws nothing here).
using UnityEngine;

namespace Melvorio
{
    public static class GizmosUtility
    {
        public static void DrawGizmoLine(Vector3 from, Vector3 to, Color color)
        {
            Gizmos.color = color;
            Gizmos.DrawLine(from, to);
        }

        // A box from its top-left and bottom-right corners, with both diagonals when cross is set.
        public static void DrawBox(Vector2 topl, Vector2 botr, Color color, bool cross = false)
        {
            var topr = new Vector2(botr.x, topl.y);
            var botl = new Vector2(topl.x, botr.y);
            DrawGizmoLine(topl, topr, color);
            DrawGizmoLine(topr, botr, color);
            DrawGizmoLine(botr, botl, color);
            DrawGizmoLine(botl, topl, color);
            if (cross)
            {
                DrawGizmoLine(topl, botr, color);
                DrawGizmoLine(topr, botl, color);
            }
        }

        // A line with a two-stroke head at to, the head a quarter of the line long.
        public static void DrawGizmoArrow(Vector3 from, Vector3 to, Color color)
        {
            DrawGizmoLine(from, to, color);
            Vector2 back = (Vector2)(from - to) * 0.25f;
            Vector2 side = VectorUtility.OrthoV2(back) * 0.5f;
            DrawGizmoLine(to, to + (Vector3)(back + side), color);
            DrawGizmoLine(to, to + (Vector3)(back - side), color);
        }
    }
}
