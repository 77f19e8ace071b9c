using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    /// <summary>
    /// One prompt of the bottom bar: the button's icon with its label after it. The item's
    /// position is its left edge.
    /// </summary>
    public class MenuBottomBarItem : MonoBehaviour
    {
        public RawImage icon;
        public TMP_Text label;
        public float spacing;

        private float width;

        public void SetTexture(Texture2D tex)
        {
            icon.texture = tex;
        }

        public void SetText(string text)
        {
            label.SetText(text);
        }

        /// <summary>
        /// Sizes the label to its text, places it after the icon and takes the width of both.
        /// </summary>
        public void LayoutItem()
        {
            float iconWidth = icon.rectTransform.sizeDelta.x;
            Vector2 textSize = label.GetPreferredValues();
            label.rectTransform.sizeDelta = textSize;
            label.rectTransform.localPosition = new Vector3(iconWidth + spacing, 0f, 0f);
            width = iconWidth + spacing + textSize.x;
        }

        public float GetWidth()
        {
            return width;
        }
    }
}
