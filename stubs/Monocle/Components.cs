// Stand-in for Monocle's Coroutine, StateMachine, Tween, Ease, Alarm, Wiggler and BeforeRenderHook.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Monocle
{
    /// <summary>
    /// Each component here advances by the engine's fixed frame step: Coroutine runs a stack of
    /// nested enumerators, StateMachine drives one inner coroutine per state through it, and Tween,
    /// Alarm and Wiggler count their time down.
    /// </summary>
    public class Coroutine : Component
    {
        private Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;
        public bool RemoveOnComplete;

        public Coroutine(IEnumerator routine, bool removeOnComplete = false) : base(true, false)
        {
            enumerators.Push(routine);
            RemoveOnComplete = removeOnComplete;
        }

        internal Coroutine() : base(false, false) { }

        public override void Update()
        {
            if (waitTimer > 0)
            {
                waitTimer -= Engine.DeltaTime;
                return;
            }
            if (enumerators.Count == 0) return;
            Stack<IEnumerator> running = enumerators;
            IEnumerator now = running.Peek();
            bool more = now.MoveNext();
            if (running != enumerators) return; // cancelled or replaced from inside its own step
            if (!more)
            {
                running.Pop();
                if (running.Count == 0)
                {
                    Active = false;
                    if (RemoveOnComplete) RemoveSelf();
                }
            }
            else if (now.Current is float seconds) waitTimer = seconds;
            else if (now.Current is int wholeSeconds) waitTimer = wholeSeconds;
            else if (now.Current is IEnumerator nested) running.Push(nested);
        }

        public void Cancel()
        {
            enumerators = new Stack<IEnumerator>();
            waitTimer = 0;
            Active = false;
        }

        public void Replace(IEnumerator routine)
        {
            Cancel();
            enumerators.Push(routine);
            Active = true;
        }
    }

    public class StateMachine : Component
    {
        private Func<int>[] updates;
        private Func<IEnumerator>[] coroutines;
        private Action[] begins;
        private readonly Coroutine currentCoroutine = new Coroutine();
        private int state = -1;

        public StateMachine(int maxStates = 10) : base(true, false)
        {
            updates = new Func<int>[maxStates];
            coroutines = new Func<IEnumerator>[maxStates];
            begins = new Action[maxStates];
        }

        public int StateCount => updates.Length;

        public int State
        {
            get => state;
            set
            {
                if (value == state) return;
                state = value;
                begins[state]?.Invoke();
                if (coroutines[state] != null) currentCoroutine.Replace(coroutines[state]());
                else currentCoroutine.Cancel();
            }
        }

        /// <summary>
        /// This stub takes no end callback, so leaving a state runs nothing, whereas Monocle's
        /// SetCallbacks also takes an end action that runs when a state is left.
        /// </summary>
        public void SetCallbacks(int state, Func<int> onUpdate, Func<IEnumerator> coroutine = null, Action begin = null)
        {
            if (state >= updates.Length)
            {
                Array.Resize(ref updates, state + 1);
                Array.Resize(ref coroutines, state + 1);
                Array.Resize(ref begins, state + 1);
            }
            updates[state] = onUpdate;
            coroutines[state] = coroutine;
            begins[state] = begin;
        }

        public override void Update()
        {
            if (updates[state] != null) State = updates[state]();
            currentCoroutine.Update();
        }
    }

    public static class Ease
    {
        public delegate float Easer(float t);

        private static readonly Easer CubeIn = t => t * t * t;
        public static readonly Easer CubeOut = t => 1 - CubeIn(1 - t);
        public static readonly Easer CubeInOut = t => t <= 0.5f ? CubeIn(t * 2) / 2 : 1 - CubeIn((1 - t) * 2) / 2;
    }

    public class Tween : Component
    {
        public enum TweenMode { Oneshot }

        public Action<Tween> OnUpdate, OnComplete;
        public float Percent, Eased;
        private Ease.Easer easer;
        private float duration, timeLeft;

        private Tween() : base(false, false) { }

        public float Inverted => 1 - Eased;

        // Only one-shot tweens are made: they remove themselves at the end.
        public static Tween Create(TweenMode mode, Ease.Easer easer = null, float duration = 1f, bool start = false)
        {
            var tween = new Tween { easer = easer, duration = duration, timeLeft = duration };
            tween.Active = start;
            return tween;
        }

        public override void Update()
        {
            timeLeft -= Engine.DeltaTime;
            Percent = Math.Clamp(1 - timeLeft / duration, 0, 1);
            Eased = easer?.Invoke(Percent) ?? Percent;
            OnUpdate?.Invoke(this);
            if (timeLeft > 0) return;
            Active = false;
            OnComplete?.Invoke(this);
            RemoveSelf();
        }

        public IEnumerator Wait()
        {
            while (timeLeft > 0) yield return null;
        }
    }

    public class Alarm : Component
    {
        private float timeLeft;
        private Action onComplete;

        private Alarm() : base(true, false) { }

        public static Alarm Set(Entity entity, float duration, Action onComplete)
        {
            var alarm = new Alarm { timeLeft = duration, onComplete = onComplete };
            entity.Add(alarm);
            return alarm;
        }

        public override void Update()
        {
            timeLeft -= Engine.DeltaTime;
            if (timeLeft > 0) return;
            RemoveSelf();
            onComplete?.Invoke();
        }
    }

    public class Wiggler : Component
    {
        private float duration, frequency, timer;
        public float Value;

        private Wiggler() : base(false, false) { }

        public static Wiggler Create(float duration, float frequency) => new Wiggler { duration = duration, frequency = frequency };

        public void Start()
        {
            timer = 0;
            Active = true;
        }

        public override void Update()
        {
            timer += Engine.DeltaTime;
            float left = Math.Max(0, 1 - timer / duration);
            Value = MathF.Sin(timer * frequency * MathF.Tau) * left;
            Active = left > 0;
        }
    }

    public class BeforeRenderHook : Component
    {
        public readonly Action Callback;

        public BeforeRenderHook(Action callback) : base(false, false) => Callback = callback;
    }
}
