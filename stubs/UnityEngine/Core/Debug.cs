// Stand-in for Unity's UnityEngine.Debug: log calls go to StandInEngine.Log (the host's sink).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object message)
        {
            StandInEngine.Log("Warning: " + Text(message));
        }

        public static void LogError(object message)
        {
            StandInEngine.Log("Error: " + Text(message));
        }

        static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }
    }
}
