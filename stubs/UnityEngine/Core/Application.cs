// Stand-in for UnityEngine.Application (Unity is not available here): a Linux player whose persistent data folder the
// host chooses (and which the host may start as the editor's copy), Quit ending the frame loop, and the threaded log event.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        public static string persistentDataPath
        {
            get
            {
                string path = UnityStandIn.Player.PersistentDataPath;
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");

        public static bool isEditor => UnityStandIn.Player.IsEditor;

        /// <summary>
        /// Always true here, even when isEditor is true; Unity gives false in its editor outside
        /// Play mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>
        /// Fixed at LinuxPlayer even when isEditor is true; Unity names an editor platform inside
        /// its editor.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => UnityStandIn.Player.RequestQuit();

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
            => logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        LinuxPlayer,
        PS4,
        XboxOne,
        Switch,
        Lumin,
        Stadia,
        CloudRendering,
        GameCoreXboxSeries,
        GameCoreXboxOne,
        PS5
    }

    public enum SystemLanguage
    {
        Afrikaans,
        Arabic,
        Basque,
        Belarusian,
        Bulgarian,
        Catalan,
        Chinese,
        Czech,
        Danish,
        Dutch,
        English,
        Estonian,
        Faroese,
        Finnish,
        French,
        German,
        Greek,
        Hebrew,
        Hungarian,
        Icelandic,
        Indonesian,
        Italian,
        Japanese,
        Korean,
        Latvian,
        Lithuanian,
        Norwegian,
        Polish,
        Portuguese,
        Romanian,
        Russian,
        SerboCroatian,
        Slovak,
        Slovenian,
        Spanish,
        Swedish,
        Thai,
        Turkish,
        Ukrainian,
        Vietnamese,
        ChineseSimplified,
        ChineseTraditional
    }
}
