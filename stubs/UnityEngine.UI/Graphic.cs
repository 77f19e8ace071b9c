// Stand-in for UnityEngine.UI's graphics (Unity is not available here): they hold what the game sets; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public Material material;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;

        // A Sprite here carries no pixel size, so there is no native size to take.
        public void SetNativeSize()
        {
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;

        public void SetNativeSize()
        {
            if (texture != null && rectTransform != null)
            {
                rectTransform.sizeDelta = new Vector2(texture.width, texture.height);
            }
        }
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
    }
}
