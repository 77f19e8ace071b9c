// Stand-in for UnityEngine.Time (Unity is not available here): the frame loop advances it in fixed 1/60 s steps,
// scaled by timeScale.
namespace UnityEngine
{
    public static class Time
    {
        internal const double Step = 1.0 / 60.0;
        internal const double Epsilon = 1e-6;
        internal static double now;
        internal static double unscaledNow;
        static float frameScale = 1f;

        /// <summary>
        /// deltaTime is always 1/60 s times this frame's timeScale here, whereas Unity measures the
        /// real length of each frame.
        /// </summary>
        public static float deltaTime => (float)(Step * frameScale);

        public static float unscaledDeltaTime => (float)Step;

        public static float fixedDeltaTime => (float)Step;

        public static float time => (float)now;

        public static int frameCount { get; private set; }

        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame()
        {
            frameCount++;
            frameScale = timeScale;
        }

        internal static void EndFrame()
        {
            now += Step * frameScale;
            unscaledNow += Step;
        }

        internal static void Reset()
        {
            now = unscaledNow = 0;
            frameCount = 0;
            frameScale = timeScale = 1f;
        }
    }
}
