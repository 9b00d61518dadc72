// Unity engine stand-in for BrasaVia: scenes. No scene files exist: loading a scene by name makes an empty
// scene of that name; Single unloads the others (but DontDestroyOnLoad); loads finish on a later frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        private static int _nextHandle;
        public readonly string Name;
        public readonly int Handle = ++_nextHandle;
        public bool Loaded;
        public SceneData(string name) { Name = name; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData Data;
        internal Scene(SceneData data) { Data = data; }

        public string name => Data?.Name;
        public bool isLoaded => Data != null && Data.Loaded;
        public int handle => Data?.Handle ?? 0;
        /// <summary>
        /// Always -1, which Unity uses only for a scene that is not in the build settings.
        /// </summary>
        public int buildIndex => -1;
        public string path => Data == null ? "" : "Assets/Scenes/" + Data.Name + ".unity";
        public bool IsValid() => Data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var d = Data;
            return EngineLoop.GameObjects.Where(g => g.transform.parent == null && g._scene == d).ToArray();
        }

        public bool Equals(Scene other) => Data == other.Data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.Data == b.Data;
        public static bool operator !=(Scene a, Scene b) => a.Data != b.Data;
    }

    public static class SceneManager
    {
        private static readonly List<SceneData> _scenes = new List<SceneData>();
        private static SceneData _active;
        internal static readonly SceneData DontDestroyScene = new SceneData("DontDestroyOnLoad") { Loaded = true };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() => ResetScenes();

        internal static SceneData ActiveSceneData => _active;

        internal static void ResetScenes()
        {
            _scenes.Clear();
            _active = new SceneData("") { Loaded = true };
            _scenes.Add(_active);
        }

        public static int sceneCount => _scenes.Count;
        public static int loadedSceneCount => _scenes.Count(s => s.Loaded);
        public static Scene GetActiveScene() => new Scene(_active);
        public static Scene GetSceneAt(int index) => new Scene(_scenes[index]);
        public static Scene GetSceneByName(string name) => new Scene(_scenes.FirstOrDefault(s => s.Name == name));

        /// <summary>Moves a root object (with its children) into a loaded scene, as Unity does.</summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.isLoaded) throw new ArgumentException("MoveGameObjectToScene: invalid GameObject or scene not loaded.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go._scene = scene.Data;
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || !_scenes.Contains(scene.Data)) return false;
            var old = _active;
            _active = scene.Data;
            if (old != _active) activeSceneChanged?.Invoke(new Scene(old), scene);
            return true;
        }

        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // Progress is 0.9 from the start and jumps to done when the load finishes; in Unity it
            // rises while loading and stays at 0.9 while allowSceneActivation is false.
            var op = new AsyncOperation { progress = 0.9f };
            void Finish()
            {
                if (!op.allowSceneActivation) { EngineLoop.NextFrame(Finish); return; }
                if (mode == LoadSceneMode.Single)
                    foreach (var s in _scenes.ToList()) Unload(s);
                var data = new SceneData(sceneName) { Loaded = true };
                _scenes.Add(data);
                if (mode == LoadSceneMode.Single || _active == null || !_active.Loaded)
                {
                    var old = _active;
                    _active = data;
                    activeSceneChanged?.Invoke(new Scene(old), new Scene(data));
                }
                Debug.Log($"[SceneManager] Szene '{sceneName}' geladen ({mode}).");
                sceneLoaded?.Invoke(new Scene(data), mode);
                op.Complete();
            }
            EngineLoop.NextFrame(Finish);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded) return null;
            var op = new AsyncOperation();
            EngineLoop.NextFrame(() => { Unload(scene.Data); op.Complete(); });
            return op;
        }

        private static void Unload(SceneData data)
        {
            if (!_scenes.Contains(data)) return;
            foreach (var go in new Scene(data).GetRootGameObjects()) EngineLoop.DestroyNow(go);
            data.Loaded = false;
            _scenes.Remove(data);
            if (_active == data)
            {
                // When the active scene is unloaded and no loaded scene is left, a fresh empty
                // scene is made active, so UnloadSceneAsync can drop the last loaded scene; Unity
                // refuses to unload the last loaded scene.
                _active = _scenes.FirstOrDefault(s => s.Loaded) ?? new SceneData("");
                if (!_scenes.Contains(_active)) { _active.Loaded = true; _scenes.Add(_active); }
            }
            sceneUnloaded?.Invoke(new Scene(data));
        }
    }
}
