// Part of the Unity engine stand-in for BrasaVia: Physics (Raycast, OverlapSphere, the fixed-step simulation and
// OnTriggerEnter/Stay/Exit), RaycastHit, QueryTriggerInteraction and LayerMask with the project's layer table.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        private Collider m_Collider;
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider; this.point = point; this.normal = normal; this.distance = distance;
        }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        /// <summary>The Rigidbody's Transform if the collider has one, else the collider's.</summary>
        public Transform transform => rigidbody != null ? rigidbody.transform : m_Collider != null ? m_Collider.transform : null;
    }

    public struct LayerMask
    {
        // Unity's built-in layers, then the layers the project's scripts name, from 6 upward.
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            string[] table = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", "Player", "Enemy", "Asteroid", "RemotePlayer" };
            Array.Copy(table, Names, table.Length);
        }

        [SerializeField] private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames ?? Array.Empty<string>())
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // Trigger pairs overlapping after the last step, keyed by instance id (lower first).
        private static readonly Dictionary<(int, int), (Collider a, Collider b)> _pairs = new Dictionary<(int, int), (Collider, Collider)>();

        static Physics()
        {
            EngineLoop.FixedStep += Step;
            EngineLoop.ResetHooks += () => { _pairs.Clear(); gravity = new Vector3(0f, -9.81f, 0f); };
        }

        /// <summary>Touching this runs the static constructor (colliders and rigidbodies call it).</summary>
        internal static void Hook() { }

        // ── Queries ──────────────────────────────────────────────────────────
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // UseGlobal is handled like Collide here: triggers are hit unless Ignore is passed.
            // That matches Unity's default, but there is no Physics.queriesHitTriggers setting
            // that could change it.
            foreach (Collider c in Object.AllLive(typeof(Collider), false))
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return false;
            var d = direction.normalized;
            bool found = false;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction).ToList())
                if (c.WorldShape().Raycast(origin, d, out float t, out Vector3 n) && t <= maxDistance && (!found || t < hitInfo.distance))
                {
                    hitInfo = new RaycastHit(c, origin + d * t, n, t);
                    found = true;
                }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var probe = Shape.Capsule(position, position, radius);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => Shape.Overlap(probe, c.WorldShape())).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // ── Fixed step: move bodies, then trigger messages ───────────────────
        private static void Step()
        {
            foreach (Rigidbody rb in Object.AllLive(typeof(Rigidbody), false).ToList())
                if (Object.Alive(rb)) rb.Simulate(Time.fixedDeltaTime);

            var items = new List<(Collider c, Shape s, Bounds b, Rigidbody rb)>();
            foreach (Collider c in Object.AllLive(typeof(Collider), false))
                if (c.enabled) { var s = c.WorldShape(); items.Add((c, s, s.Bounds, c.attachedRigidbody)); }

            var now = new Dictionary<(int, int), (Collider, Collider)>();
            for (int i = 0; i < items.Count; i++)
                for (int j = i + 1; j < items.Count; j++)
                {
                    var p = items[i]; var q = items[j];
                    // Pairs with no trigger are skipped, so no OnCollisionEnter/Stay/Exit message
                    // is ever sent. Unity reports contacts between solid colliders when a
                    // non-kinematic Rigidbody is involved.
                    if (!p.c.isTrigger && !q.c.isTrigger) continue;
                    if (p.rb is null && q.rb is null) continue;
                    if (!(p.rb is null) && ReferenceEquals(p.rb, q.rb)) continue;
                    if (!BoxesTouch(p.b, q.b) || !Shape.Overlap(p.s, q.s)) continue;
                    var pair = p.c.GetInstanceID() < q.c.GetInstanceID() ? (p.c, q.c) : (q.c, p.c);
                    now[(pair.Item1.GetInstanceID(), pair.Item2.GetInstanceID())] = pair;
                }

            var old = _pairs.ToList();
            foreach (var kv in old)
                if (!now.ContainsKey(kv.Key)) { _pairs.Remove(kv.Key); Send(kv.Value, "OnTriggerExit"); }
            foreach (var kv in now)
            {
                bool entered = !_pairs.ContainsKey(kv.Key);
                _pairs[kv.Key] = kv.Value;
                Send(kv.Value, entered ? "OnTriggerEnter" : "OnTriggerStay");
            }
        }

        private static bool BoxesTouch(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && bmin.x <= amax.x && amin.y <= bmax.y && bmin.y <= amax.y && amin.z <= bmax.z && bmin.z <= amax.z;
        }

        private static void Send((Collider a, Collider b) pair, string message)
        {
            SendTo(pair.a, pair.b, message);
            SendTo(pair.b, pair.a, message);
        }

        // To the collider's GameObject and, if its Rigidbody sits on a parent, to the Rigidbody's GameObject too.
        private static void SendTo(Collider self, Collider other, string message)
        {
            var go = self.gameObject;
            Deliver(go, message, other);
            var rb = self.attachedRigidbody;
            if (rb != null && !ReferenceEquals(rb.gameObject, go)) Deliver(rb.gameObject, message, other);
        }

        private static void Deliver(GameObject go, string message, Collider other)
        {
            if (!Object.Alive(go) || !go.activeInHierarchy) return;
            foreach (var mb in go.GetComponents<MonoBehaviour>())
                if (Object.Alive(mb)) EngineLoop.CallMessage(mb, message, other);
        }
    }
}
