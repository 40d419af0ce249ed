// Stand-in for DOTween's tweens (Tween, Tweener, Sequence) and the eases and loop types the game uses: a small
// working tween engine that DOTween's hidden runner advances once a frame by Time.deltaTime. A tween takes its
// start value on its first update (after its delay), OnComplete runs once at its end, and a finished tween is
// killed. A tween whose target was destroyed is killed silently.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DG.Tweening
{
    public enum Ease
    {
        Linear,
        InOutSine,
        OutSine,
        OutCubic,
        InBack,
        OutBack,
        OutElastic
    }

    public enum LoopType
    {
        Restart,
        Yoyo
    }

    public abstract class Tween
    {
        /// <summary>Slack for the sums of frame times, so that 50 frames of 0.02 s end a 1 s tween.</summary>
        internal const float Epsilon = 1e-5f;
        internal const float DefaultOvershoot = 1.70158f;

        private readonly List<Coroutine> waits = new List<Coroutine>();
        private float elapsedDelay;
        private float elapsed;
        internal readonly int createdFrame = Time.frameCount;
        internal Object target;
        internal float duration;
        internal float delay;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease;
        internal bool easeSet;
        internal float overshootOrAmplitude = DefaultOvershoot;
        internal float period;
        internal Action onComplete;
        internal Sequence parent;
        internal bool isPlaying = true;
        internal bool killed;
        internal bool startupDone;
        internal bool isComplete;

        internal Tween(Object target, float duration)
        {
            this.target = target;
            this.duration = duration;
            DOTween.Register(this);
        }

        /// <summary>The time of all its loops, without the delay; infinite with infinite loops.</summary>
        internal float FullDuration
        {
            get { return duration <= 0 ? 0 : loops < 0 ? float.PositiveInfinity : duration * loops; }
        }

        internal bool TargetDestroyed { get { return !ReferenceEquals(target, null) && target == null; } }

        /// <summary>Kills the tween, after sending it to its end when complete is true. A tween in a sequence is the sequence's to kill.</summary>
        public void Kill(bool complete = false)
        {
            if (killed || parent != null) return;
            if (complete) Complete();
            Release();
        }

        /// <summary>Sends the tween to its end at once and runs its callbacks; tweens with infinite loops have no end.</summary>
        public void Complete()
        {
            if (killed || parent != null || float.IsPositiveInfinity(FullDuration)) return;
            if (TargetDestroyed)
            {
                Release();
                return;
            }
            elapsedDelay = delay;
            Goto(FullDuration);
        }

        /// <summary>For yield return: resumes when the tween is complete or killed.</summary>
        public YieldInstruction WaitForCompletion()
        {
            var coroutine = DOTween.Runner().StartCoroutine(WaitUntilDone());
            if (coroutine != null && !killed && !isComplete) waits.Add(coroutine);
            return coroutine;
        }

        private IEnumerator WaitUntilDone()
        {
            while (!killed && !isComplete) yield return null;
        }

        /// <summary>One frame of the runner: the delay first, then the tween itself.</summary>
        internal void Advance(float deltaTime)
        {
            if (!isPlaying || killed) return;
            if (elapsedDelay < delay)
            {
                elapsedDelay += deltaTime;
                if (elapsedDelay + Epsilon < delay) return;
                deltaTime = Math.Max(0, elapsedDelay - delay);
                elapsedDelay = delay;
            }
            Goto(elapsed + deltaTime);
        }

        /// <summary>Puts the tween at the given time after its delay, through its loops, and completes it at its end.</summary>
        internal void Goto(float time)
        {
            if (killed) return;
            if (!startupDone)
            {
                startupDone = true;
                Startup();
                if (killed) return;
            }
            float full = FullDuration;
            bool atEnd = time + Epsilon >= full;
            if (atEnd) time = full;
            elapsed = time;
            int cycle;
            float local;
            if (atEnd)
            {
                cycle = loops < 0 ? 0 : loops - 1;
                local = duration;
            }
            else
            {
                cycle = (int)Math.Floor(time / duration);
                local = Mathf.Clamp(time - cycle * duration, 0, duration);
            }
            if (loopType == LoopType.Yoyo && cycle % 2 == 1) local = duration - local;
            Render(cycle, local);
            if (killed) return;
            if (!atEnd)
            {
                isComplete = false;
                return;
            }
            if (isComplete) return;
            isComplete = true;
            Call(onComplete);
            if (parent == null) Release();
            else ReleaseWaits();
        }

        /// <summary>Back to before the delay.</summary>
        internal void ResetClock()
        {
            elapsedDelay = 0;
            elapsed = 0;
        }

        /// <summary>The eased share of the way through a loop, for a time within it.</summary>
        internal float Eased(float local)
        {
            return duration > 0 ? Easing.Evaluate(this, local / duration) : 1;
        }

        /// <summary>Called once, on the first update: takes the start values.</summary>
        internal abstract void Startup();

        /// <summary>Applies the tween at a time within its loop number cycle.</summary>
        internal abstract void Render(int cycle, float local);

        /// <summary>Kills without callbacks: off the runner's list, and the waits for it end.</summary>
        internal virtual void Release()
        {
            killed = true;
            DOTween.Unregister(this);
            ReleaseWaits();
        }

        private void ReleaseWaits()
        {
            foreach (var coroutine in waits) DOTween.StopWait(coroutine);
            waits.Clear();
        }

        /// <summary>Runs a callback of the game; an exception in it is logged and the tween goes on.</summary>
        internal static void Call(Action action)
        {
            if (action == null) return;
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>Tweens one value of a target, through a getter and a setter.</summary>
    public sealed class Tweener : Tween
    {
        private readonly Action startup;
        private readonly Action<float> apply;
        private readonly Action from;

        private Tweener(Object target, float duration, Action startup, Action<float> apply, Action from) : base(target, duration)
        {
            this.startup = startup;
            this.apply = apply;
            this.from = from;
        }

        /// <summary>A tween of the value that getter reads and setter writes, to endValue; lerp must not clamp, for the eases that overshoot.</summary>
        internal static Tweener Create<T>(Object target, Func<T> getter, Action<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
        {
            T start = default(T);
            T end = endValue;
            return new Tweener(target, duration,
                () => { start = getter(); },
                share => setter(share == 1 ? end : share == 0 ? start : lerp(start, end, share)),
                () =>
                {
                    start = end;
                    end = getter();
                    setter(start);
                });
        }

        /// <summary>From(): the current value becomes the end, and the target is sent at once to the end value given.</summary>
        internal void MakeFrom()
        {
            if (killed || !Guard(from)) return;
            startupDone = true;
        }

        /// <summary>DORewind: back to the start value and the delay, paused.</summary>
        internal void Rewind()
        {
            if (killed) return;
            isPlaying = false;
            isComplete = false;
            ResetClock();
            if (startupDone) Guard(() => apply(0));
        }

        internal override void Startup() { Guard(startup); }

        internal override void Render(int cycle, float local)
        {
            float share = Eased(local);
            Guard(() => apply(share));
        }

        /// <summary>A getter or setter that throws, as on a target that is gone, kills the tween with a warning.</summary>
        private bool Guard(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("DOTween: a tween was killed because its target threw: " + e);
                Release();
                return false;
            }
        }
    }

    /// <summary>Tweens and callbacks placed on a timeline, played as one tween.</summary>
    public sealed class Sequence : Tween
    {
        private sealed class Item
        {
            public float start;
            public Tween tween;
            public Action callback;

            public float End { get { return tween == null ? start : start + tween.FullDuration; } }
        }

        private readonly List<Item> items = new List<Item>();
        private float lastInsertTime;
        private int lastCycle;
        private float lastPosition = -1;

        internal Sequence() : base(null, 0)
        {
            ease = Ease.Linear;
            easeSet = true;
        }

        /// <summary>Adds the tween at the end of the sequence.</summary>
        public Sequence Append(Tween t) { return Insert(duration, t); }

        /// <summary>Adds the tween at the time of the tween, interval or callback added last.</summary>
        public Sequence Join(Tween t) { return Insert(lastInsertTime, t); }

        /// <summary>Adds the tween at the given time; the tween's delay moves it later.</summary>
        public Sequence Insert(float atPosition, Tween t)
        {
            if (ReferenceEquals(t, null) || t.killed || t.parent != null || ReferenceEquals(t, this))
            {
                Debug.LogWarning("DOTween: a tween that is killed, already nested or null can't be added to a sequence.");
                return this;
            }
            DOTween.Unregister(t);
            t.parent = this;
            if (t.loops < 0) t.loops = 1;
            var item = new Item { start = atPosition + t.delay, tween = t };
            items.Add(item);
            lastInsertTime = atPosition;
            duration = Math.Max(duration, item.End);
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            lastInsertTime = duration;
            duration += interval;
            return this;
        }

        public Sequence AppendCallback(Action callback) { return InsertCallback(duration, callback); }

        public Sequence InsertCallback(float atPosition, Action callback)
        {
            items.Add(new Item { start = atPosition, callback = callback });
            lastInsertTime = atPosition;
            duration = Math.Max(duration, atPosition);
            return this;
        }

        internal override void Startup() { }

        internal override void Render(int cycle, float local)
        {
            float position = duration > 0 ? Eased(local) * duration : 0;
            if (cycle != lastCycle && lastPosition >= 0)
            {
                bool wentForward = loopType == LoopType.Restart || lastCycle % 2 == 0;
                Move(lastPosition, wentForward ? duration : 0);
                lastPosition = wentForward ? duration : 0;
                if (loopType == LoopType.Restart)
                {
                    // Back to the start values, and the next loop runs its callbacks again.
                    Move(duration, 0);
                    lastPosition = -1;
                }
            }
            lastCycle = cycle;
            Move(lastPosition, position);
            lastPosition = position;
        }

        /// <summary>
        /// Plays the timeline from one time to another: going forward, the callbacks passed run and the tweens
        /// reached and not yet past are updated, in the order of their times; going back, the tweens are updated in
        /// reverse. Times within Epsilon count as reached.
        /// </summary>
        private void Move(float from, float to)
        {
            var ordered = items.OrderBy(i => i.start).ToList();
            if (to < from)
            {
                ordered.Reverse();
                foreach (var item in ordered)
                {
                    if (killed) return;
                    if (item.tween != null && to < item.End && from > item.start) Place(item, to);
                }
                return;
            }
            foreach (var item in ordered)
            {
                if (killed) return;
                if (item.start > to + Epsilon || from + Epsilon >= item.End) continue;
                if (item.callback != null) Call(item.callback);
                else Place(item, to);
            }
        }

        private void Place(Item item, float position)
        {
            var t = item.tween;
            if (t.killed) return;
            if (t.TargetDestroyed)
            {
                t.Release();
                // With nothing left to play, the sequence goes too.
                if (items.All(i => i.callback == null && i.tween.killed)) Release();
                return;
            }
            t.Goto(Mathf.Clamp(position - item.start, 0, t.FullDuration));
        }

        internal override void Release()
        {
            base.Release();
            foreach (var item in items)
                if (item.tween != null && !item.tween.killed) item.tween.Release();
        }
    }

    /// <summary>The eases, by their standard formulas, over a share of the way from 0 to 1.</summary>
    internal static class Easing
    {
        public static float Evaluate(Tween tween, float t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            double s = tween.overshootOrAmplitude;
            if (!tween.easeSet) return (float)(1 - (1 - t) * (1 - t)); // DOTween's default ease, OutQuad.
            switch (tween.ease)
            {
                case Ease.InOutSine:
                    return (float)(-(Math.Cos(Math.PI * t) - 1) / 2);
                case Ease.OutSine:
                    return (float)Math.Sin(t * Math.PI / 2);
                case Ease.OutCubic:
                    return (float)(1 - Math.Pow(1 - t, 3));
                case Ease.InBack:
                    return (float)(t * t * ((s + 1) * t - s));
                case Ease.OutBack:
                {
                    double u = t - 1;
                    return (float)(u * u * ((s + 1) * u + s) + 1);
                }
                case Ease.OutElastic:
                    return OutElastic(t, s, tween.period > 0 ? tween.period : 0.3);
                default:
                    return t;
            }
        }

        /// <summary>A decaying sine past the end value: amplitude a (at least 1), period p as a share of the duration.</summary>
        private static float OutElastic(double t, double a, double p)
        {
            double shift;
            if (a < 1)
            {
                a = 1;
                shift = p / 4;
            }
            else
            {
                shift = p / (2 * Math.PI) * Math.Asin(1 / a);
            }
            return (float)(a * Math.Pow(2, -10 * t) * Math.Sin((t - shift) * 2 * Math.PI / p) + 1);
        }
    }
}
