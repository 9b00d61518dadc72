// Unity engine stand-in for BrasaVia: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public float waitTime { get; set; }
        /// <summary>
        /// The deadline is fixed when the object is built, and waitTime is only stored, so changing
        /// waitTime or yielding the same instance again has no effect; Unity starts timing at the
        /// first keepWaiting check, reads waitTime then, and resets after the wait so the instance
        /// can be reused.
        /// </summary>
        public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    /// <summary>A running coroutine: a stack of iterators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal readonly string MethodName;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal int WaitFrame;
        internal float WaitUntilTime;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            MethodName = ExtractName(routine);
            _stack.Push(routine);
        }

        private static string ExtractName(IEnumerator routine)
        {
            string n = routine.GetType().Name;  // compiler names iterators "<Method>d__N"
            int a = n.IndexOf('<'), b = n.IndexOf('>');
            return a >= 0 && b > a ? n.Substring(a + 1, b - a - 1) : n;
        }

        internal void Stop()
        {
            Done = true;
            Owner._coroutines.Remove(this);
        }

        /// <summary>True when what the coroutine waits for is over, checked in the given phase.</summary>
        internal bool Ready(EngineLoop.Phase phase)
        {
            switch (Waiting)
            {
                case WaitForEndOfFrame _: return phase == EngineLoop.Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == EngineLoop.Phase.Fixed;
            }
            if (phase != EngineLoop.Phase.Update) return false;
            switch (Waiting)
            {
                case null: return Time.frameCount > WaitFrame;
                case WaitForSeconds _: return Time.frameCount > WaitFrame && Time.time >= WaitUntilTime;
                case Coroutine c: return c.Done;
                case AsyncOperation op: return op.isDone;
                case IEnumerator e: return !e.MoveNext();
                default: return Time.frameCount > WaitFrame;
            }
        }

        internal void Advance()
        {
            while (!Done)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (Done) return;
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object cur = top.Current;
                WaitFrame = Time.frameCount;
                if (cur is IEnumerator nested && !(cur is CustomYieldInstruction))
                {
                    _stack.Push(nested);
                    continue;
                }
                if (cur is WaitForSeconds w) WaitUntilTime = Time.time + w.Seconds;
                if (cur is CustomYieldInstruction cy && !cy.keepWaiting) { Waiting = null; return; }
                Waiting = cur;
                return;
            }
        }
    }

    /// <summary>An operation that finishes on a later frame (scene loads, web requests).</summary>
    public class AsyncOperation : YieldInstruction
    {
        private bool _done;
        private Action<AsyncOperation> _completed;

        public bool isDone => _done;
        public float progress { get; internal set; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add { if (_done) value(this); else _completed += value; }
            remove => _completed -= value;
        }

        internal void Complete()
        {
            if (_done) return;
            progress = 1f;
            _done = true;
            _completed?.Invoke(this);
            _completed = null;
        }

        public AsyncOperationAwaiter GetAwaiter() => new AsyncOperationAwaiter(this);
    }

    /// <summary>Lets async code await an AsyncOperation; the continuation runs on the engine loop.</summary>
    public readonly struct AsyncOperationAwaiter : INotifyCompletion
    {
        private readonly AsyncOperation _op;
        public AsyncOperationAwaiter(AsyncOperation op) { _op = op; }
        public bool IsCompleted => _op.isDone;
        public void GetResult() { }
        public void OnCompleted(Action continuation) => _op.completed += _ => EngineLoop.Context.Post(_ => continuation(), null);
    }
}
