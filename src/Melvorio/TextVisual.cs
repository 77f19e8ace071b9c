/*
 * Places a TextMeshPro label in the world and fills it with rich text, with helpers that write
 * colour tags into a StringBuilder.
 */
using System;
using System.Text;
using UnityEngine;
using TMPro;

namespace Melvorio
{
    public class TextVisual : MonoBehaviour
    {
        public TextMeshPro text;
        public void SetVisible(bool visible)
        {
            text.enabled = visible;
        }
        public void Visualize(Vector3 pos, string richtext)
        {
            this.transform.position = pos;
            text.text = richtext;
        }
        public static void AppendRichColorBegin(StringBuilder sb, Color c)
        {
            sb.Append("<color=#");
            // Alpha is dropped and the hex is lowercased, so pure red becomes <color=#ff0000>.
            sb.Append(ColorUtility.ToHtmlStringRGB(c).ToLowerInvariant());
            sb.Append(">");
        }
        public static void AppendRichColorEnd(StringBuilder sb)
        {
            sb.Append("</color>");
        }
    }
}
