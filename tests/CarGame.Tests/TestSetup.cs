using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in is one global world, as Unity's is: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarGame.Tests
{
    /// <summary>Each test starts with an empty world, zeroed clocks and its own PlayerPrefs folder.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "CarGameTests", Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            FrameLoop.Reset();
            Application.persistentDataPath = DataPath;
        }

        /// <summary>Steps frames of 20 ms until the condition holds or the frames run out.</summary>
        protected static bool StepUntil(Func<bool> condition, int maxFrames = 500)
        {
            for (int i = 0; i < maxFrames && !condition(); i++) FrameLoop.Step(0.02f);
            return condition();
        }

        public virtual void Dispose()
        {
            FrameLoop.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
