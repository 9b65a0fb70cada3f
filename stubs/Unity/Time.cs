// Stand-in for UnityEngine.Time: game time advanced by EngineLoop.Frame (scaled by timeScale,
// capped by maximumDeltaTime), the fixed step seen from FixedUpdate, and the real clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static float s_Time, s_DeltaTime, s_UnscaledTime, s_UnscaledDeltaTime, s_FixedTime;
        internal static double s_TimeAsDouble;
        internal static bool s_InFixedStep;

        /// <summary>Game seconds at the start of this frame (the fixed time inside FixedUpdate).</summary>
        public static float time => s_InFixedStep ? s_FixedTime : s_Time;
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_TimeAsDouble;
        /// <summary>Game seconds since the last frame (the fixed step inside FixedUpdate).</summary>
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>Real seconds since the process started.</summary>
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            s_Time = s_DeltaTime = s_UnscaledTime = s_UnscaledDeltaTime = s_FixedTime = 0f;
            s_TimeAsDouble = 0d;
            s_InFixedStep = false;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
            timeScale = 1f;
        }
    }
}
