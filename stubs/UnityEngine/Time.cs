// Stand-in for Unity's Time: the clock the host moves forward, one call per frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch Real = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)Real.Elapsed.TotalSeconds;

        // Called by the host at the start of each frame. The previous frame ends here: objects given to
        // Object.Destroy whose time has come are destroyed. The host runs one physics step a frame, so
        // fixedTime follows time (pass dt = fixedDeltaTime to keep the two in step).
        public static void Advance(float dt)
        {
            Object.FlushDestroyed();
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            fixedTime = time;
            frameCount++;
        }
    }
}
