// Part of the Unity engine stand-in for BrasaVia: renderers (MeshRenderer, LineRenderer, TrailRenderer), Material,
// Shader, MaterialPropertyBlock, Gradient, Light, ParticleSystem, RenderSettings, DynamicGI. They hold what the
// scripts set and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        private Shader(string name) { this.name = name; }

        /// <summary>Every shader name is known here (no shader files exist); null or empty gives null.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity returns null for a name that no shader has. Here an unknown name makes a new
            // Shader and caches it, so Find never returns null for a non-empty name.
            if (!_byName.TryGetValue(name, out var s) || !Alive(s)) _byName[name] = s = new Shader(name);
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        internal Renderer _owner;   // the renderer whose .material made this instance

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>Lit shaders (the default) have _BaseColor, _Color and _EmissionColor; sprite/UI/unlit ones only _Color.</summary>
        public Material(Shader shader)
        {
            this.shader = shader;
            _colors["_Color"] = Color.white;
            string n = shader?.name ?? "";
            if (!(n.StartsWith("Sprites/") || n.StartsWith("UI/") || n.StartsWith("Unlit/") || n.StartsWith("Skybox/")))
            {
                _colors["_BaseColor"] = Color.white;
                _colors["_EmissionColor"] = Color.black;
            }
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        private string MainColor => _colors.ContainsKey("_BaseColor") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }

        /// <summary>
        /// A name counts as a property once any SetColor, SetFloat or SetInt has stored it. Unity's
        /// HasProperty depends on the shader, and setting a name the shader lacks does not make it
        /// a property.
        /// </summary>
        public bool HasProperty(string name) => _colors.ContainsKey(name) || _floats.ContainsKey(name);
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetInt(string name, int value) => _floats[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            if (other != null) foreach (var kv in other._colors) _colors[kv.Key] = kv.Value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials;
        private Bounds? _bounds;
        private MaterialPropertyBlock _block;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>No meshes exist: a zero-size box at the object's position unless set.</summary>
        public Bounds bounds { get => _bounds ?? new Bounds(transform.position, Vector3.zero); set => _bounds = value; }

        // A renderer starts with its own default material, as a primitive does.
        private Material[] Shared => m_Materials ??= new[] { new Material((Shader)null) { name = "Default-Material" } };

        public Material sharedMaterial
        {
            get => Shared.Length > 0 ? Shared[0] : null;
            set { if (Shared.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])Shared.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }

        /// <summary>The renderer's own copy of its shared material, made on first use as in Unity.</summary>
        public Material material
        {
            get => Shared.Length > 0 ? Instance(0) : null;
            set { sharedMaterial = value; if (value != null && value._owner is null) value._owner = this; }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < Shared.Length; i++) Instance(i); return (Material[])Shared.Clone(); }
            set { sharedMaterials = value; foreach (var m in m_Materials) if (m != null && m._owner is null) m._owner = this; }
        }

        private Material Instance(int i)
        {
            var m = m_Materials[i];
            if (m == null || ReferenceEquals(m._owner, this)) return m;
            m = new Material(m) { name = m.name + " (Instance)", _owner = this };
            return m_Materials[i] = m;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block ??= new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }

    public enum LineAlignment { View = 0, TransformZ = 1 }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace = true;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public LineAlignment alignment;
        public Gradient colorGradient = new Gradient();

        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
        public Vector3 GetPosition(int index) => _positions[index];
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Light sun { get; set; }

        static RenderSettings() { Defaults(); EngineLoop.ResetHooks += Defaults; }
        private static void Defaults()
        {
            skybox = null; sun = null; fog = false;
            ambientMode = AmbientMode.Skybox;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
        }
    }

    public static class DynamicGI
    {
        /// <summary>
        /// This does nothing here. In Unity it updates the environment lighting from the current
        /// skybox and ambient settings.
        /// </summary>
        public static void UpdateEnvironment() { }
    }

    // ── Particles ────────────────────────────────────────────────────────────
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = 0f; constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Particle
        {
            public Vector3 position;
            public float startSize;
            public Color startColor;   // Color32 in Unity; the scripts convert both ways
            public float remainingLifetime;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public float duration { get => _ps.m_Duration; set => _ps.m_Duration = value; }
            public int maxParticles { get => _ps.m_MaxParticles; set => _ps.m_MaxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps.m_SimulationSpace; set => _ps.m_SimulationSpace = value; }
            public MinMaxGradient startColor { get => _ps.m_StartColor; set => _ps.m_StartColor = value; }
            public MinMaxCurve startLifetime { get => _ps.m_StartLifetime; set => _ps.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps.m_StartSpeed; set => _ps.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => _ps.m_StartSize; set => _ps.m_StartSize = value; }
            public MinMaxCurve gravityModifier { get => _ps.m_GravityModifier; set => _ps.m_GravityModifier = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.m_EmissionEnabled; set => _ps.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps.m_RateOverTime; set => _ps.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.m_ShapeEnabled; set => _ps.m_ShapeEnabled = value; }
        }

        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private int m_MaxParticles = 1000;
        [SerializeField] private ParticleSystemSimulationSpace m_SimulationSpace;
        [SerializeField] private MinMaxGradient m_StartColor = Color.white;
        [SerializeField] private MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_GravityModifier = 0f;
        [SerializeField] private bool m_EmissionEnabled = true;
        [SerializeField] private MinMaxCurve m_RateOverTime = 10f;
        [SerializeField] private bool m_ShapeEnabled = true;
        private Particle[] _particles = new Particle[0];
        [NonSerialized] private bool _playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public bool isPlaying => _playing && gameObject.activeInHierarchy;
        /// <summary>
        /// Only SetParticles changes this count: while playing, nothing is emitted or aged. Unity
        /// spawns particles at rateOverTime and removes them when their lifetime ends.
        /// </summary>
        public int particleCount => _particles.Length;

        /// <summary>Plays this system and those below it, as Unity does.</summary>
        public void Play() { foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps._playing = true; }
        public void Stop() { foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps._playing = false; }

        public void SetParticles(Particle[] particles, int size)
        {
            int n = Math.Max(0, Math.Min(size, Math.Min(particles.Length, m_MaxParticles)));
            _particles = new Particle[n];
            Array.Copy(particles, _particles, n);
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, _particles.Length);
            Array.Copy(_particles, particles, n);
            return n;
        }
    }
}
