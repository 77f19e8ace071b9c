// Stand-in for UnityEngine's Rect (Unity is not available here): an axis-aligned 2D rectangle (position and size).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Rect, this one has no size, xMin, xMax or Contains; only position and center
    /// are offered.
    /// </summary>
    [Serializable]
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
        {
        }

        public Vector2 position
        {
            get => new Vector2(x, y);
            set
            {
                x = value.x;
                y = value.y;
            }
        }

        public Vector2 center
        {
            get => new Vector2(x + width / 2f, y + height / 2f);
            set
            {
                x = value.x - width / 2f;
                y = value.y - height / 2f;
            }
        }
    }
}
