// Stand-in for DOTween's static class: DOTween.To, DOTween.Sequence and DOTween.CompleteAll, and the hidden runner,
// a GameObject kept with DontDestroyOnLoad whose behaviour advances every live tween in its Update by
// Time.deltaTime. The runner is made on first use and made again when it was destroyed (as by FrameLoop.Reset,
// which takes its tweens with it). A tween first moves on the frame after the one it was made in.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DG.Tweening
{
    public static class DOTween
    {
        private static readonly List<Tween> tweens = new List<Tween>();
        private static TweenRunner runner;

        /// <summary>Tweens the float that getter reads and setter writes.</summary>
        public static Tweener To(Func<float> getter, Action<float> setter, float endValue, float duration)
        {
            return Tweener.Create<float>(null, getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t);
        }

        /// <summary>Tweens the int that getter reads and setter writes, rounded at each step.</summary>
        public static Tweener To(Func<int> getter, Action<int> setter, int endValue, float duration)
        {
            return Tweener.Create<int>(null, getter, setter, endValue, duration, (a, b, t) => (int)Math.Round(a + (b - a) * (double)t));
        }

        /// <summary>An empty sequence, which plays once its parts are added.</summary>
        public static Sequence Sequence() { return new Sequence(); }

        /// <summary>Sends every live tween to its end and runs its callbacks; those with infinite loops go on. Returns how many.</summary>
        public static int CompleteAll()
        {
            int count = 0;
            foreach (var t in Live())
            {
                if (t.killed || float.IsPositiveInfinity(t.FullDuration)) continue;
                t.Complete();
                count++;
            }
            return count;
        }

        /// <summary>The live tweens, not those in sequences; those whose target was destroyed are killed first.</summary>
        internal static List<Tween> Live()
        {
            foreach (var t in tweens.ToList())
                if (t.TargetDestroyed) t.Release();
            return tweens.ToList();
        }

        internal static void Register(Tween tween)
        {
            Runner();
            tweens.Add(tween);
        }

        internal static void Unregister(Tween tween) { tweens.Remove(tween); }

        /// <summary>The runner's behaviour, which also runs the waits of WaitForCompletion.</summary>
        internal static MonoBehaviour Runner()
        {
            if (runner != null && runner.gameObject.activeInHierarchy) return runner;
            if (!ReferenceEquals(runner, null) && runner == null) KillAll();
            var go = new GameObject("[DOTween]");
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<TweenRunner>();
            return runner;
        }

        internal static void StopWait(Coroutine wait)
        {
            if (!ReferenceEquals(runner, null)) runner.StopCoroutine(wait);
        }

        private static void KillAll()
        {
            foreach (var t in tweens.ToList()) t.Release();
            tweens.Clear();
        }

        private static void Advance(float deltaTime)
        {
            foreach (var t in Live())
                if (!t.killed && t.createdFrame < Time.frameCount) t.Advance(deltaTime);
        }

        private sealed class TweenRunner : MonoBehaviour
        {
            private void Update() { Advance(Time.deltaTime); }

            private void OnDestroy()
            {
                if (ReferenceEquals(runner, this)) KillAll();
            }
        }
    }
}
