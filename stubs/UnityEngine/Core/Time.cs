// Stand-in for Unity's UnityEngine.Time: simulated clocks advanced only by StandInEngine.Step
// (one frame = StandInEngine.FrameTime), kept in double inside so long runs do not drift.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time;
        internal static double s_fixedTime;
        internal static double s_unscaledTime;
        internal static double s_realtime;
        internal static float s_deltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;
        static float s_fixedDeltaTime = 0.02f;
        static float s_timeScale = 1f;

        // Inside FixedUpdate, like Unity, time is the fixed clock and deltaTime the fixed step.
        public static float time { get { return (float)(s_inFixedStep ? s_fixedTime : s_time); } }
        public static float deltaTime { get { return s_inFixedStep ? s_fixedDeltaTime : s_deltaTime; } }
        public static float unscaledTime { get { return (float)s_unscaledTime; } }
        public static int frameCount { get { return s_frameCount; } }

        public static float fixedDeltaTime
        {
            get { return s_fixedDeltaTime; }
        }

        public static float timeScale
        {
            get { return s_timeScale; }
        }

        internal static void Reset()
        {
            s_time = 0;
            s_fixedTime = 0;
            s_unscaledTime = 0;
            s_realtime = 0;
            s_deltaTime = 0f;
            s_frameCount = 0;
            s_inFixedStep = false;
            s_fixedDeltaTime = 0.02f;
            s_timeScale = 1f;
        }
    }
}
