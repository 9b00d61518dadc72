using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using BrasaVia.Boot;
using BrasaVia.Core;
using BrasaVia.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using Xunit;
using GameServer = BrasaVia.Stubs.GameServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVia.Tests
{
    /// <summary>Base of every test: a fresh engine, the log collected, and the host's hand (inspector fields, boot, scene
    /// objects, the loop, the server stand-in).</summary>
    public abstract class EngineTest : IDisposable
    {
        /// <summary>
        /// Every message the engine logs during the test. Plain logs are stored as their bare text,
        /// so tests can match them exactly with Contains.
        /// </summary>
        protected readonly List<string> Log = new List<string>();

        protected EngineTest()
        {
            // Reset both here and on disposal, so no object or scene from one test reaches the
            // next.
            EngineLoop.Reset();
            Application.printLog = false;
            Application.logMessageReceived += OnLog;
        }

        public virtual void Dispose()
        {
            try
            {
                Application.logMessageReceived -= OnLog;
                EngineLoop.Reset();
            }
            finally { _server?.Stop(); }
        }

        /// <summary>
        /// Warnings and errors keep their type as a prefix, for example "Warning: text". This keeps
        /// them from matching the bare text a test looks for.
        /// </summary>
        private void OnLog(string text, string stack, LogType type) => Log.Add(type == LogType.Log ? text : $"{type}: {text}");

        /// <summary>Sets a serialized field, as the inspector would.</summary>
        protected static void Set(object target, string field, object value) => FieldOf(target.GetType(), field).SetValue(target, value);

        protected static T Get<T>(object target, string field) => (T)FieldOf(target.GetType(), field).GetValue(target);

        private static FieldInfo FieldOf(Type type, string field)
        {
            // DeclaredOnly is set, so each base type is searched in turn. This is how private
            // fields declared on a base class are found.
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            // A misspelled field name fails the test at once instead of wiring nothing.
            throw new MissingFieldException(type.Name, field);
        }

        protected static T Make<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();

        /// <summary>Starts the game as the Boot scene does: a fresh process, the Boot object with its GameSession prefab.</summary>
        protected static BootController StartBoot()
        {
            // The static boot flag is cleared so BootController boots again, as in a fresh
            // process.
            typeof(BootController).GetField("_hasBooted", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            SceneManager.LoadScene("Boot");
            EngineLoop.Step();
            var sessionPrefab = EngineLoop.CreatePrefab("GameSession");
            sessionPrefab.AddComponent<GameSession>();
            var boot = Make<BootController>("Boot");
            Set(boot, "gameSessionPrefab", sessionPrefab);
            return boot;
        }

        /// <summary>The undock cooldown that DockButtonUI keeps in a static across scenes, as a fresh process starts it.</summary>
        protected static void ResetUndockTime() =>
            typeof(DockButtonUI).GetField("_lastUndockTime", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, -999f);

        // ── Scene objects ────────────────────────────────────────────────────

        /// <summary>A root object made inactive, for the caller to fill before it is activated.</summary>
        protected static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>An empty child object, placed at its parent (local position zero).</summary>
        protected static GameObject Node(string name, Transform parent)
        {
            var go = new GameObject(name);
            // false keeps the local position at zero instead of holding the world position.
            go.transform.SetParent(parent, false);
            return go;
        }

        protected static GameObject Node(string name, GameObject parent) => Node(name, parent.transform);

        /// <summary>A child object with the component <typeparamref name="T"/> (its own Transform if T is one).</summary>
        protected static T Child<T>(Component parent, string name) where T : Component
        {
            var go = Node(name, parent.transform);
            // A Transform already exists on every object and cannot be added twice, so it is taken
            // as found.
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        protected static T Child<T>(GameObject parent, string name) where T : Component => Child<T>(parent.transform, name);

        /// <summary>A scene object made inactive, wired by the caller as the inspector would, then activated.</summary>
        protected static T SceneObject<T>(string name, Action<T> wire) where T : Component
        {
            // Unity defers Awake and OnEnable of components on an inactive object until
            // activation. The wiring is therefore in place before they run.
            var go = Inactive(name);
            var c = go.AddComponent<T>();
            wire(c);
            go.SetActive(true);
            return c;
        }

        /// <summary>A scene object named after its script, made inactive, wired by the caller, then activated.</summary>
        protected static T SceneObject<T>(Action<T> wire) where T : Component => SceneObject(typeof(T).Name, wire);

        protected static GameStateManager Gsm => GameStateManager.Instance;

        protected static bool Loaded(string scene) => SceneManager.GetSceneByName(scene).isLoaded;

        /// <summary>The active objects of type <typeparamref name="T"/>, in no particular order.</summary>
        protected static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        // ── The loop ─────────────────────────────────────────────────────────

        /// <summary>Steps the loop until the condition holds, for up to 20 s of simulated time (at EngineLoop.RunUntil's pace).</summary>
        protected static bool Until(Func<bool> condition) => EngineLoop.RunUntil(condition, 20f);

        /// <summary>Steps the loop until the condition holds, for up to 20 s of real time, a frame about every millisecond:
        /// the stand-in's threads answer in real time.</summary>
        protected static bool UntilInRealTime(Func<bool> condition)
        {
            // The deadline is on the wall clock, because the server threads do not follow
            // simulated time.
            var end = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                EngineLoop.Step();
                // Each pass gives the server threads a millisecond between frames.
                System.Threading.Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>Runs an async call from inside the loop, where the game makes it, until it completes (within
        /// <paramref name="seconds"/> of simulated time); what it threw is thrown here.</summary>
        protected static void OnLoop(Func<Task> call, float seconds = 20f)
        {
            // The call is made from Start on the first loop step. The wait covers both the task
            // being created and its completion.
            Task task = null;
            Make<LoopCall>().Call = () => task = call();
            Assert.True(EngineLoop.RunUntil(() => task != null && task.IsCompleted, seconds));
            // GetResult rethrows the original exception rather than an AggregateException.
            task.GetAwaiter().GetResult();
        }

        private sealed class LoopCall : MonoBehaviour
        {
            public Action Call;
            private void Start() => Call();
        }

        /// <summary>A key or button held for one frame, then released.</summary>
        protected static void Tap(ButtonControl key)
        {
            // The press is stepped so one frame sees the key held. The release is seen by whatever
            // step comes next.
            key.Press();
            EngineLoop.Step();
            key.Release();
        }

        // ── The server stand-in ──────────────────────────────────────────────

        /// <summary>An address nothing listens on: the server unreachable.</summary>
        protected const string Down = "http://127.0.0.1:9";

        /// <summary>The stand-in once <see cref="Server"/> has started it; stopped when the test ends.</summary>
        protected GameServer _server;

        /// <summary>Starts the stand-in (once per test) and points the client settings at it, as a run does: sc_auth_url and
        /// sc_master_url at its HTTP backend, sc_zone_host / sc_zone_port and sc_chat_host / sc_chat_port at its zone and chat servers.</summary>
        protected GameServer Server()
        {
            // One server per test. Later calls reuse it and its ports.
            if (_server != null) return _server;
            _server = new GameServer();
            _server.Start();
            PlayerPrefs.SetString("sc_auth_url", _server.HttpUrl);
            PlayerPrefs.SetString("sc_master_url", _server.HttpUrl);
            PlayerPrefs.SetString("sc_zone_host", _server.Host);
            PlayerPrefs.SetInt("sc_zone_port", _server.ZonePort);
            PlayerPrefs.SetString("sc_chat_host", _server.Host);
            PlayerPrefs.SetInt("sc_chat_port", _server.ChatPort);
            return _server;
        }

        /// <summary>A player logged in: an account on the stand-in, its token in a new GameSession.</summary>
        protected GameSession Login(string username, int factionId = 1, bool tutorialDone = true)
        {
            var gs = Make<GameSession>();
            gs.Token = Server().CreatePlayer(username, factionId, tutorialDone);
            return gs;
        }

        /// <summary>What the stand-in holds for the player (the load answer), read past the game.</summary>
        protected JObject Saved(string token)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return JObject.Parse(http.GetStringAsync(_server.HttpUrl + "/api/player/load").Result);
        }

        /// <summary>A local port that nothing listens on: one the system handed out, given back at once.</summary>
        protected static int FreePort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener leaves nothing on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
