// Stand-in for DOTween's extension methods: the settings chained on a tween (SetEase, SetLoops, SetDelay,
// OnComplete, From, Play) and the shortcuts that tween a value of a Unity object (DOFade, DOColor, DOScale,
// DOLocalMoveX/Y, DOAnchorPos) or act on a target's tweens (DOKill, DOComplete, DORewind).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            return t.SetEase(ease, Tween.DefaultOvershoot, 0);
        }

        /// <summary>With an overshoot for the Back eases, or an amplitude for the Elastic ones.</summary>
        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween
        {
            return t.SetEase(ease, overshoot, 0);
        }

        /// <summary>With an amplitude (the overshoot of the Back eases) and, for the Elastic ones, a period as a share of the duration.</summary>
        public static T SetEase<T>(this T t, Ease ease, float amplitude, float period) where T : Tween
        {
            t.ease = ease;
            t.easeSet = true;
            t.overshootOrAmplitude = amplitude;
            t.period = period;
            return t;
        }

        /// <summary>Loops the tween: -1 loops for ever. A tween already in a sequence keeps its loops.</summary>
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (t.parent != null) return t;
            t.loops = loops < 0 ? -1 : Math.Max(1, loops);
            t.loopType = loopType;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.delay = Math.Max(0, delay);
            return t;
        }

        /// <summary>The callback run once when the tween reaches its end; a new one replaces the old.</summary>
        public static T OnComplete<T>(this T t, Action action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        /// <summary>Plays a tween that was paused; new tweens play by themselves.</summary>
        public static T Play<T>(this T t) where T : Tween
        {
            t.isPlaying = true;
            return t;
        }

        /// <summary>Makes the tween run from its end value to the current one, sending the target to the end value at once.</summary>
        public static Tweener From(this Tweener t)
        {
            t.MakeFrom();
            return t;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return Tweener.Create<float>(target, () => target.alpha, a => target.alpha = a, endValue, duration, LerpFloat);
        }

        public static Tweener DOFade(this Graphic target, float endValue, float duration)
        {
            return Tweener.Create<float>(target, () => target.color.a, a =>
            {
                var c = target.color;
                c.a = a;
                target.color = c;
            }, endValue, duration, LerpFloat);
        }

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
        {
            return Tweener.Create<float>(target, () => target.color.a, a => target.color.a = a, endValue, duration, LerpFloat);
        }

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
        {
            return Tweener.Create<Color>(target, () => target.color, c => target.color = c, endValue, duration, LerpColor);
        }

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration)
        {
            return Tweener.Create<Vector2>(target, () => target.anchoredPosition, p => target.anchoredPosition = p, endValue, duration,
                (a, b, t) => a + (b - a) * t);
        }

        /// <summary>Tweens the local scale to endValue on all three axes.</summary>
        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return target.DOScale(new Vector3(endValue, endValue, endValue), duration);
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return Tweener.Create<Vector3>(target, () => target.localScale, s => target.localScale = s, endValue, duration, LerpVector3);
        }

        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration)
        {
            return Tweener.Create<float>(target, () => target.localPosition.x, x =>
            {
                var p = target.localPosition;
                p.x = x;
                target.localPosition = p;
            }, endValue, duration, LerpFloat);
        }

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration)
        {
            return Tweener.Create<float>(target, () => target.localPosition.y, y =>
            {
                var p = target.localPosition;
                p.y = y;
                target.localPosition = p;
            }, endValue, duration, LerpFloat);
        }

        /// <summary>Kills the live tweens of the target without completing them. Returns how many.</summary>
        public static int DOKill(this Component target)
        {
            var found = DOTween.Live().Where(t => ReferenceEquals(t.target, target)).ToList();
            foreach (var t in found) t.Kill();
            return found.Count;
        }

        /// <summary>Sends the live tweens of the target to their end and runs their callbacks. Returns how many.</summary>
        public static int DOComplete(this Component target)
        {
            var found = DOTween.Live().Where(t => ReferenceEquals(t.target, target)).ToList();
            foreach (var t in found) t.Complete();
            return found.Count;
        }

        /// <summary>Sends the live tweens of the target back to their start, delay included, and pauses them. Returns how many.</summary>
        public static int DORewind(this Component target)
        {
            var found = DOTween.Live().OfType<Tweener>().Where(t => ReferenceEquals(t.target, target)).ToList();
            foreach (var t in found) t.Rewind();
            return found.Count;
        }

        private static float LerpFloat(float a, float b, float t) { return a + (b - a) * t; }

        private static Vector3 LerpVector3(Vector3 a, Vector3 b, float t) { return a + (b - a) * t; }

        private static Color LerpColor(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }
}
