// Stand-in for UnityEngine.Time: game time advanced by the host's frames at a fixed step.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = EngineHost.FixedStep;
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float step)
        {
            unscaledDeltaTime = step;
            unscaledTime += step;
            deltaTime = step * timeScale;
            // Each frame overwrites fixedDeltaTime with the scaled frame step, whereas Unity keeps
            // the value it was set to.
            fixedDeltaTime = deltaTime;
            time += deltaTime;
            frameCount++;
        }
    }
}
