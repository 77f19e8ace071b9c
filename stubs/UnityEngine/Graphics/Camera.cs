// Stand-in for UnityEngine's Camera (Unity is not available here): renders nothing; projects points between
// world and screen for real, from its transform, its projection (perspective or orthographic) and the screen size.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f;
        public float fieldOfView = 60f;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);

        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        // Set only while a camera renders, and nothing renders here.
        public static Camera current => null;

        Rect pixelRect
        {
            get
            {
                float x0 = Mathf.Clamp01(rect.x), y0 = Mathf.Clamp01(rect.y);
                float x1 = Mathf.Clamp01(rect.x + rect.width), y1 = Mathf.Clamp01(rect.y + rect.height);
                return new Rect(x0 * Screen.width, y0 * Screen.height, (x1 - x0) * Screen.width, (y1 - y0) * Screen.height);
            }
        }

        public float aspect
        {
            get
            {
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
        }

        // Half the view's height at distance z in front of the camera.
        float HalfHeight(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight(v.z);
            Rect p = pixelRect;
            return new Vector3(p.x + (v.x / (h * aspect) + 1f) * 0.5f * p.width, p.y + (v.y / h + 1f) * 0.5f * p.height, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Rect p = pixelRect;
            float h = HalfHeight(position.z);
            var v = new Vector3(((position.x - p.x) / p.width * 2f - 1f) * h * aspect, ((position.y - p.y) / p.height * 2f - 1f) * h, position.z);
            return transform.position + transform.rotation * v;
        }
    }
}
