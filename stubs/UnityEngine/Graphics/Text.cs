// Stand-in for UnityEngine's TextAsset, Font and TextMesh (Unity is not available here): a TextAsset holds its
// text; a TextMesh holds the text that the code sets and draws nothing.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public class Font : Object
    {
    }

    public class TextMesh : Component
    {
        public string text;
    }
}
