// Stand-in for UnityEngine's Screen, Resolution, Display, QualitySettings and Cursor (Unity is not available
// here): a 1920x1080 screen with nothing shown on it; what the code sets can be read back.
namespace UnityEngine
{
    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;

        internal Resolution(int width, int height, int refreshRate)
        {
            this.width = width;
            this.height = height;
            this.refreshRate = refreshRate;
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public static class Screen
    {
        static Resolution current = new Resolution(1920, 1080, 60);

        public static int width => current.width;
        public static int height => current.height;
        public static Resolution currentResolution => current;

        public static Resolution[] resolutions => new[]
        {
            new Resolution(1280, 720, 60), new Resolution(1366, 768, 60), new Resolution(1600, 900, 60), new Resolution(1920, 1080, 60)
        };

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed, current.refreshRate);
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            current = new Resolution(width, height, preferredRefreshRate > 0 ? preferredRefreshRate : current.refreshRate);
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();

        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public enum AnisotropicFiltering
    {
        Disable,
        Enable,
        ForceEnable
    }

    public enum ShadowResolution
    {
        Low,
        Medium,
        High,
        VeryHigh
    }

    public static class QualitySettings
    {
        static int level = 2;

        public static string[] names => new[] { "Low", "Medium", "High" };
        public static int antiAliasing;
        public static AnisotropicFiltering anisotropicFiltering = AnisotropicFiltering.Enable;
        public static ShadowResolution shadowResolution = ShadowResolution.High;

        public static int GetQualityLevel() => level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            level = Mathf.Clamp(index, 0, names.Length - 1);
        }
    }

    public static class Cursor
    {
        public static bool visible = true;
    }
}
