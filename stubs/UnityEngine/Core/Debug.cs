// Stand-in for UnityEngine.Debug (Unity is not available here): messages to stdout, errors and exceptions to stderr,
// each raising Application.logMessageReceivedThreaded; safe to call from any thread.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object gate = new object();

        /// <summary>
        /// Fixed at false; Unity gives true in its editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(message, LogType.Log, "");

        public static void LogWarning(object message) => Write(message, LogType.Warning, "");

        /// <summary>
        /// The context is ignored; Unity uses it to link the message to that object in the editor.
        /// </summary>
        public static void LogWarning(object message, Object context) => LogWarning(message);

        public static void LogError(object message) => Write(message, LogType.Error, "");

        public static void LogError(object message, Object context) => LogError(message);

        public static void LogException(Exception exception) => Write(exception, LogType.Exception, exception?.StackTrace ?? "");

        public static void LogException(Exception exception, Object context) => LogException(exception);

        static void Write(object message, LogType type, string stackTrace)
        {
            string text = message is Exception e ? e.GetType().FullName + ": " + e.Message : message?.ToString() ?? "Null";
            lock (gate)
            {
                bool err = type == LogType.Error || type == LogType.Exception || type == LogType.Assert;
                (err ? Console.Error : Console.Out).WriteLine(type == LogType.Exception ? message?.ToString() ?? text : text);
            }
            try
            {
                Application.RaiseLog(text, stackTrace, type);
            }
            catch (Exception)
            {
                // A failing listener must not break the caller's logging.
            }
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }
}
