using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// The engine stand-in is one global world, as Unity's is: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarGame.Tests
{
    internal static class Run
    {
        /// <summary>
        /// As a new run of the program: an empty world with zeroed clocks, its own PlayerPrefs folder, an unpaid store, and
        /// none of the game's singletons (Store, FuelTank, LobbyServerLocator, …) left from an earlier test's world.
        /// </summary>
        public static void New(string dataPath)
        {
            FrameLoop.Reset();
            UnityEngine.Purchasing.UnityPurchasing.ClearPurchaseSuccessesForTest();
            Application.persistentDataPath = dataPath;
            foreach (var type in typeof(Settings.Settings).Assembly.GetTypes())
            {
                var instance = type.GetField("instance", BindingFlags.Static | BindingFlags.NonPublic);
                if (instance != null && !type.ContainsGenericParameters) instance.SetValue(null, null);
            }
        }
    }

    /// <summary>Each test starts as a new run of the program.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "CarGameTests", Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            Run.New(DataPath);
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
