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
        internal static double s_levelLoadTime;
        internal static float s_deltaTime;
        internal static float s_unscaledDeltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;
        static float s_fixedDeltaTime = 0.02f;
        static float s_timeScale = 1f;

        // Inside FixedUpdate, like Unity, time is the fixed clock and deltaTime the fixed step.
        public static float time { get { return (float)(s_inFixedStep ? s_fixedTime : s_time); } }
        public static double timeAsDouble { get { return s_inFixedStep ? s_fixedTime : s_time; } }
        public static float deltaTime { get { return s_inFixedStep ? s_fixedDeltaTime : s_deltaTime; } }
        public static float smoothDeltaTime { get { return s_deltaTime; } }
        public static float fixedTime { get { return (float)s_fixedTime; } }
        public static double fixedTimeAsDouble { get { return s_fixedTime; } }
        public static float unscaledTime { get { return (float)s_unscaledTime; } }
        public static double unscaledTimeAsDouble { get { return s_unscaledTime; } }
        public static float unscaledDeltaTime { get { return s_unscaledDeltaTime; } }
        public static float realtimeSinceStartup { get { return (float)s_realtime; } }
        public static double realtimeSinceStartupAsDouble { get { return s_realtime; } }
        public static float timeSinceLevelLoad { get { return (float)(s_time - s_levelLoadTime); } }
        public static int frameCount { get { return s_frameCount; } }
        public static bool inFixedTimeStep { get { return s_inFixedStep; } }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        public static float fixedDeltaTime
        {
            get { return s_fixedDeltaTime; }
            set { s_fixedDeltaTime = value > 0.0001f ? value : 0.0001f; }
        }

        public static float fixedUnscaledDeltaTime { get { return s_fixedDeltaTime; } }

        public static float timeScale
        {
            get { return s_timeScale; }
            set { s_timeScale = value < 0f ? 0f : value; }
        }

        internal static void Reset()
        {
            s_time = 0;
            s_fixedTime = 0;
            s_unscaledTime = 0;
            s_realtime = 0;
            s_levelLoadTime = 0;
            s_deltaTime = 0f;
            s_unscaledDeltaTime = 0f;
            s_frameCount = 0;
            s_inFixedStep = false;
            s_fixedDeltaTime = 0.02f;
            s_timeScale = 1f;
        }
    }
}
