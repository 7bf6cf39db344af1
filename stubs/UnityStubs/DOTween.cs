// Stand-in for DOTween (DG.Tweening): fades, scales, punches and shakes that run on the engine's
// frame loop, in sequences, with eases, targets, kills and completion callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Linear, OutQuad, OutBack, OutQuart, InBack }

    public abstract class Tween
    {
        internal object target;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal float elapsed;
        internal bool started, killed, nested;

        internal abstract float Duration { get; }
        internal abstract void Begin();
        internal abstract void Apply(float elapsedTime);

        // Moves the tween to the given time; true once it has ended.
        internal bool GoTo(float time)
        {
            if (!started) { started = true; Begin(); }
            elapsed = Math.Min(time, Duration);
            Apply(elapsed);
            return elapsed >= Duration;
        }

        internal float Eased(float t)
        {
            const float s = 1.70158f;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.OutBack: t -= 1; return t * t * ((s + 1) * t + s) + 1;
                case Ease.OutQuart: t -= 1; return 1 - t * t * t * t;
                case Ease.InBack: return t * t * ((s + 1) * t - s);
                default: return t * (2 - t);
            }
        }
    }

    public class Tweener : Tween
    {
        readonly float duration;
        readonly Action begin;
        readonly Action<float, float> apply;

        internal Tweener(object target, float duration, Action begin, Action<float, float> apply)
        {
            this.target = target;
            this.duration = duration;
            this.begin = begin;
            this.apply = apply;
            DOTween.Add(this);
        }

        internal override float Duration => duration;
        internal override void Begin() => begin();
        internal override void Apply(float elapsedTime)
        {
            float t = duration <= 0 ? 1 : elapsedTime / duration;
            apply(t, Eased(t));
        }
    }

    public class Sequence : Tween
    {
        readonly List<(float start, Tween tween)> items = new List<(float, Tween)>();
        float end, lastStart;

        internal Sequence() { ease = Ease.Linear; DOTween.Add(this); }

        internal override float Duration => end;
        internal override void Begin() { }
        internal override void Apply(float elapsedTime)
        {
            foreach (var (start, tween) in items)
                if (elapsedTime >= start && !tween.killed) tween.GoTo(elapsedTime - start);
        }

        public Sequence Append(Tween tween) { lastStart = end; return Insert(end, tween); }
        public Sequence Join(Tween tween) => Insert(lastStart, tween);
        public Sequence AppendInterval(float interval) { lastStart = end; end += interval; return this; }

        Sequence Insert(float start, Tween tween)
        {
            tween.nested = true;
            items.Add((start, tween));
            end = Math.Max(end, start + tween.Duration);
            return this;
        }
    }

    public static class DOTween
    {
        static readonly List<Tween> tweens = new List<Tween>();

        internal static void Add(Tween tween) => tweens.Add(tween);

        public static Sequence Sequence() => new Sequence();

        public static int Kill(object targetOrId, bool complete = false)
        {
            var matching = tweens.Where(t => !t.nested && Equals(t.target, targetOrId)).ToList();
            foreach (Tween tween in matching)
            {
                tweens.Remove(tween);
                tween.killed = true;
                if (complete) { tween.GoTo(tween.Duration); tween.onComplete?.Invoke(); }
            }
            return matching.Count;
        }

        internal static void KillAll() => tweens.Clear();

        // Advances every running tween by one frame.
        internal static void Step(float deltaTime)
        {
            foreach (Tween tween in tweens.ToList())
            {
                if (tween.nested || tween.killed) { tweens.Remove(tween); continue; }
                if (tween.target is UnityEngine.Object o && !o) { tweens.Remove(tween); continue; }
                if (!tween.GoTo(tween.elapsed + deltaTime)) continue;
                tweens.Remove(tween);
                tween.onComplete?.Invoke();
            }
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T tween, Ease ease) where T : Tween { tween.ease = ease; return tween; }
        public static T SetTarget<T>(this T tween, object target) where T : Tween { tween.target = target; return tween; }
        public static T OnComplete<T>(this T tween, TweenCallback action) where T : Tween { tween.onComplete = action; return tween; }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            float from = 0;
            return new Tweener(target, duration, () => from = target.alpha, (t, e) => target.alpha = from + (endValue - from) * e);
        }

        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            Vector3 from = default, to = Vector3.one * endValue;
            return new Tweener(target, duration, () => from = target.localScale, (t, e) => target.localScale = from + (to - from) * e);
        }

        /// <summary>
        /// elasticity is ignored in this stub, unlike DOTween, where it sets how far the punch
        /// swings back past the starting scale; here the offset is a sine whose strength falls
        /// linearly to zero over the duration.
        /// </summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            Vector3 from = default;
            return new Tweener(target, duration, () => from = target.localScale,
                (t, e) => target.localScale = from + punch * (float)(Math.Sin(t * Math.PI * vibrato) * (1 - t))).SetEase(Ease.Linear);
        }

        /// <summary>
        /// vibrato, randomness and snapping are ignored in this stub, unlike DOTween, which uses
        /// them for the shake count, the spread of directions and snapping to whole values; here a
        /// fresh random offset is drawn on every frame.
        /// </summary>
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10,
            float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            Vector3 from = default;
            var random = new System.Random();
            return new Tweener(target, duration, () => from = target.localPosition, (t, e) =>
            {
                float amount = t >= 1 ? 0 : strength * (fadeOut ? 1 - t : 1);
                target.localPosition = from + new Vector3((float)(random.NextDouble() * 2 - 1), (float)(random.NextDouble() * 2 - 1), 0) * amount;
            }).SetEase(Ease.Linear);
        }

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }
}
