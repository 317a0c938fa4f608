// Stand-in for Unity's UnityEngine.Debug: log calls go to StandInEngine.Log (the host's sink).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            StandInEngine.Log(Text(message));
        }

        public static void Log(object message, Object context)
        {
            StandInEngine.Log(Text(message));
        }

        public static void LogFormat(string format, params object[] args)
        {
            StandInEngine.Log(string.Format(format, args));
        }

        public static void LogWarning(object message)
        {
            StandInEngine.Log("Warning: " + Text(message));
        }

        public static void LogWarning(object message, Object context)
        {
            LogWarning(message);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            LogWarning(string.Format(format, args));
        }

        public static void LogError(object message)
        {
            StandInEngine.Log("Error: " + Text(message));
        }

        public static void LogError(object message, Object context)
        {
            LogError(message);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }

        public static void LogException(Exception exception)
        {
            StandInEngine.LogException(exception);
        }

        public static void LogException(Exception exception, Object context)
        {
            StandInEngine.LogException(exception);
        }

        static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }
    }
}
