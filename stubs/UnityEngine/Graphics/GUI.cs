// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUIUtility) and
// Gizmos (Unity is not available here): nothing is drawn; buttons answer false, fields give back their input.
namespace UnityEngine
{
    public class GUIStyle
    {
        public int fontSize;
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent();
    }

    public class GUISkin : Object
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle scrollView = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle window = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static Color contentColor = Color.white;
        public static bool changed;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect position, GUIContent content)
        {
        }
    }

    public static class GUIUtility
    {
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint;
    }

    public static class GUILayout
    {
        static readonly GUILayoutOption option = new GUILayoutOption();

        /// <summary>
        /// Every sizing helper returns the same shared option and ignores its argument, unlike
        /// Unity, whose options carry the size.
        /// </summary>
        public static GUILayoutOption Width(float width) => option;
        public static GUILayoutOption Height(float height) => option;
        public static GUILayoutOption MinWidth(float minWidth) => option;
        public static GUILayoutOption MaxWidth(float maxWidth) => option;
        public static GUILayoutOption MaxHeight(float maxHeight) => option;

        public static void Label(string text, params GUILayoutOption[] options)
        {
        }

        /// <summary>
        /// Buttons never report a click, and toggles, text areas and sliders return their input
        /// unchanged, because no input events arrive here.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(Texture image, params GUILayoutOption[] options) => false;
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => value;
        public static string TextArea(string text, params GUILayoutOption[] options) => text;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }
    }

    public static class Gizmos
    {
        public static Color color = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }
    }
}
