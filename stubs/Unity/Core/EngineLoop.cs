// Unity engine stand-in for BrasaVia: the engine loop (stand-in only; tests and the example drive it).
// Each Step is one frame: pending scene operations, FixedUpdate, Start, Update, Invoke, coroutines,
// async continuations, LateUpdate, end of frame, deferred destruction. Time advances by a fixed step.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal enum Phase { Fixed, Update, EndOfFrame }

        internal sealed class Invocation
        {
            public readonly string Method; public float Due; public readonly float Repeat;
            public Invocation(string method, float due, float repeat) { Method = method; Due = due; Repeat = repeat; }
        }

        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float due)> _destroyQueue = new List<(Object, float)>();
        private static readonly List<Action> _nextFrame = new List<Action>();
        private static float _fixedAccumulator;
        /// <summary>Where async code continues; Reset starts a new one, so work left over from before never runs.</summary>
        internal static LoopContext Context { get; private set; } = new LoopContext();

        /// <summary>Simulated seconds per frame (before Time.timeScale).</summary>
        public static float FrameStep { get; set; } = 1f / 60f;

        // ── Driving the loop ─────────────────────────────────────────────────
        public static void Step()
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Context);
            try { RunFrame(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        public static void Run(float seconds)
        {
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end - 1e-6f) Step();
        }

        /// <summary>Simulated time runs at most this many times faster than real time in RunUntil.</summary>
        private const float MaxSpeedUp = 8f;

        /// <summary>Steps until the condition holds; false if maxSeconds of simulated time passed first. Simulated
        /// time runs at most MaxSpeedUp times faster than real time, so sockets, web requests and other threads answer.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds = 30f)
        {
            float start = Time.unscaledTime, end = start + maxSeconds;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (Time.unscaledTime >= end) return false;
                Step();
                double ahead = (Time.unscaledTime - start) / MaxSpeedUp - clock.Elapsed.TotalSeconds;
                Thread.Sleep(ahead > 0 ? (int)Math.Ceiling(ahead * 1000) : 0);
                if (ahead < -0.1) { start = Time.unscaledTime; clock.Restart(); }   // a stalled machine earns no burst ahead
            }
            return true;
        }

        /// <summary>Destroys every object and scene, clears PlayerPrefs in memory, input and time.</summary>
        public static void Reset()
        {
            foreach (var go in GameObjects.ToList()) if (go.transform.parent == null) DestroyNow(go);
            GameObjects.Clear();
            Coroutines.Clear();
            _destroyQueue.Clear();
            _nextFrame.Clear();
            Context = new LoopContext();
            _fixedAccumulator = 0f;
            Time.ResetClock();
            SceneManager.ResetScenes();
            PlayerPrefs.ResetForTests();
            ResetHooks?.Invoke();
        }

        /// <summary>Other parts of the stand-in (input, screen, settings) reset themselves here.</summary>
        internal static event Action ResetHooks;

        internal static void NextFrame(Action a) => _nextFrame.Add(a);

        /// <summary>A prefab asset, as the editor would hand it over: in no scene, its scripts never run.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name, constructing: true) { _isAsset = true };
            go._registered = true;
            return go;
        }

        private static void RunFrame()
        {
            // Time moves forward by FrameStep on each Step instead of by the real time that has
            // passed, as it would in Unity, so frame timings come out the same on every run.
            Time.Advance(FrameStep);
            var actions = _nextFrame.ToList();
            _nextFrame.Clear();
            foreach (var a in actions) a();

            _fixedAccumulator += Time.deltaTime;
            float dt = Time.deltaTime;
            while (_fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Broadcast("FixedUpdate");
                FixedStep?.Invoke();
                Time.inFixedTimeStep = false;
                RunCoroutines(Phase.Fixed);
            }
            Time.deltaTime = dt;

            // Start runs here, after this frame's FixedUpdate steps, and Broadcast skips
            // behaviours that have not started yet, so a new behaviour gets no FixedUpdate in its
            // first frame, unlike Unity, which calls Start before the first FixedUpdate.
            foreach (var b in Behaviours().ToList())
                if (b._onEnabled && !b._started && Object.Alive(b))
                {
                    b._started = true;
                    if (CallMessageResult(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
                }

            Broadcast("Update");
            RunInvokes();
            RunCoroutines(Phase.Update);
            Context.RunPending();
            Broadcast("LateUpdate");
            RunCoroutines(Phase.EndOfFrame);
            ProcessDestroyQueue();
        }

        /// <summary>Physics and other fixed-step work of the stand-in.</summary>
        internal static event Action FixedStep;

        private static IEnumerable<MonoBehaviour> Behaviours()
        {
            foreach (var go in GameObjects.ToList())
                foreach (var c in go._components.ToList())
                    if (c is MonoBehaviour mb) yield return mb;
        }

        internal static void Broadcast(string message)
        {
            foreach (var b in Behaviours().ToList())
                if (b._started && b._onEnabled && Object.Alive(b)) CallMessage(b, message);
        }

        private static void RunInvokes()
        {
            foreach (var b in Behaviours().ToList())
            {
                foreach (var inv in b._invokes.ToList())
                {
                    if (Time.time < inv.Due || !Object.Alive(b) || !b._invokes.Contains(inv)) continue;
                    if (inv.Repeat > 0f) inv.Due += inv.Repeat; else b._invokes.Remove(inv);
                    if (b.gameObject.activeInHierarchy || inv.Repeat <= 0f) CallMessage(b, inv.Method);
                }
            }
        }

        private static void RunCoroutines(Phase phase)
        {
            foreach (var co in Coroutines.ToList())
            {
                if (co.Done) { Coroutines.Remove(co); continue; }
                if (co.Ready(phase)) co.Advance();
                if (co.Done) Coroutines.Remove(co);
            }
        }

        // ── Registration and activation ──────────────────────────────────────
        internal static bool IsConstructing(GameObject go) => !go._registered;

        internal static void Register(GameObject go)
        {
            if (go._registered) return;
            go._registered = true;
            if (go.transform.parent == null && go._scene == null) go._scene = SceneManager.ActiveSceneData;
            GameObjects.Add(go);
            foreach (Transform child in go.transform) Register(child.gameObject);
            if (go.transform.parent == null) Refresh(go);
        }

        /// <summary>Brings a tree's components in line with its activation: Awake, OnEnable, OnDisable.</summary>
        internal static void Refresh(GameObject go)
        {
            if (!go._registered || go.IsAssetTree) return;
            bool active = go.activeInHierarchy;
            foreach (var c in go._components.ToList())
            {
                if (!(c is Behaviour b) || !Object.Alive(b)) continue;
                if (active && !b._awoken)
                {
                    b._awoken = true;
                    if (b is MonoBehaviour) CallMessage(b, "Awake");
                    if (!Object.Alive(b) || !go.activeInHierarchy) continue;
                }
                bool shouldRun = active && b._enabled && b._awoken;
                if (shouldRun && !b._onEnabled)
                {
                    b._onEnabled = true;
                    if (b is MonoBehaviour) CallMessage(b, "OnEnable");
                }
                else if (!shouldRun && b._onEnabled)
                {
                    b._onEnabled = false;
                    if (b is MonoBehaviour) CallMessage(b, "OnDisable");
                }
                if (!active && b is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (Transform child in go.transform) Refresh(child.gameObject);
        }

        // ── Destruction ──────────────────────────────────────────────────────
        internal static void ScheduleDestroy(Object obj, float delay) => _destroyQueue.Add((obj, Time.time + delay));

        private static void ProcessDestroyQueue()
        {
            foreach (var entry in _destroyQueue.ToList())
            {
                if (entry.due > Time.time + 1e-6f) continue;
                _destroyQueue.Remove(entry);
                DestroyNow(entry.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                    foreach (var c in go._components.ToList()) DestroyComponent(c);
                    go._destroyed = true;
                    go.transform.parent?.ChildrenRemove(go.transform);
                    GameObjects.Remove(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject._components.Remove(c);
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && c is MonoBehaviour mb)
            {
                if (b._onEnabled) { b._onEnabled = false; CallMessage(b, "OnDisable"); }
                mb.StopAllCoroutines();
                mb._invokes.Clear();
                if (b._awoken) CallMessage(b, "OnDestroy");
            }
            c._destroyed = true;
        }

        // ── Messages by reflection ───────────────────────────────────────────
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(x => x.Name == name && x.GetParameters().Length <= 1)
                     .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            _methods[(type, name)] = m;
            return m;
        }

        internal static bool CallMessage(Object target, string name, object arg = null)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            CallMessageResult(target, name, arg);
            return true;
        }

        private static object CallMessageResult(Object target, string name, object arg = null)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); return null; }
        }

        // ── Continuations of async code run on the loop, as on Unity's main thread ──
        internal sealed class LoopContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public int Pending => _queue.Count;
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            internal void RunPending()
            {
                int n = _queue.Count;
                while (n-- > 0 && _queue.TryDequeue(out var item))
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }
    }
}
