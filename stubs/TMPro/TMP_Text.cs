// Stand-in for TextMesh Pro's text components (Unity is not available here): they hold what the game sets; nothing is
// drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool enableAutoSizing;
        public FontStyles fontStyle;

        // Word wrapping is layout, which nothing does here.
        public void SetText(string sourceText, bool wordWrap = true)
        {
            text = sourceText;
        }

        public void SetText(char[] sourceText)
        {
            text = new string(sourceText);
        }

        public void SetText(char[] sourceText, int start, int length)
        {
            text = new string(sourceText, start, length);
        }

        public void SetCharArray(char[] sourceText, int start, int length)
        {
            text = new string(sourceText, start, length);
        }

        // No font metrics here: each character counts half the font size wide, each line the font size high.
        public Vector2 GetPreferredValues()
        {
            string[] lines = (text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Mathf.Max(longest, line.Length);
            }
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
        }

        public void ForceMeshUpdate()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
