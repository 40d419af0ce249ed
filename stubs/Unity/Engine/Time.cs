// Stand-in for UnityEngine.Time: the clocks that FrameLoop keeps.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)FrameLoop.RealTime.Elapsed.TotalSeconds; } }
        public static int frameCount { get; internal set; }
    }
}
