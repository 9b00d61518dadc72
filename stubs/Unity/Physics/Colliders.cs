// Part of the Unity engine stand-in for BrasaVia: Collider, SphereCollider, BoxCollider, CapsuleCollider — plain
// world-space shapes (from the Transform's position, rotation and lossyScale) for queries and trigger messages.
using System;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        static Collider() => Physics.Hook();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        /// <summary>
        /// The box is worked out from the shape even when the collider is disabled, whereas Unity
        /// gives an empty box for a disabled collider or an inactive object.
        /// </summary>
        public Bounds bounds => WorldShape().Bounds;

        /// <summary>The Rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    foreach (var c in t.gameObject._components)
                        if (c is Rigidbody rb && Alive(rb)) return rb;
                return null;
            }
        }

        internal abstract Shape WorldShape();
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;

        internal override Shape WorldShape()
        {
            var s = transform.lossyScale;
            var c = transform.TransformPoint(center);
            return Shape.Capsule(c, c, radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public Vector3 center;

        internal override Shape WorldShape()
        {
            var s = transform.lossyScale;
            var h = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            return Shape.Box(transform.TransformPoint(center), transform.rotation, h);
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction = 1;
        public Vector3 center;

        internal override Shape WorldShape()
        {
            var ls = transform.lossyScale;
            float[] s = { Math.Abs(ls.x), Math.Abs(ls.y), Math.Abs(ls.z) };
            int d = Mathf.Clamp(direction, 0, 2);
            float r = radius * Math.Max(s[(d + 1) % 3], s[(d + 2) % 3]);
            float half = Math.Max(height * 0.5f * s[d] - r, 0f);
            var axis = transform.rotation * (d == 0 ? Vector3.right : d == 1 ? Vector3.up : Vector3.forward);
            var c = transform.TransformPoint(center);
            return Shape.Capsule(c - axis * half, c + axis * half, r);
        }
    }

    /// <summary>A world-space shape: a capsule (segment A–B, radius R; a sphere when A == B) or an oriented box.</summary>
    internal struct Shape
    {
        public bool IsBox;
        public Vector3 A, B; public float R;
        public Vector3 C; public Vector3[] Axes; public float[] H;

        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { A = a, B = b, R = r };
        public static Shape Box(Vector3 c, Quaternion q, Vector3 h) => new Shape
        {
            IsBox = true, C = c, Axes = new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward }, H = new[] { h.x, h.y, h.z }
        };

        public Bounds Bounds
        {
            get
            {
                var b = new Bounds();
                if (!IsBox)
                {
                    var r = new Vector3(R, R, R);
                    b.SetMinMax(Min(A, B) - r, Max(A, B) + r);
                    return b;
                }
                var e = new Vector3();
                for (int i = 0; i < 3; i++)
                    e += new Vector3(Math.Abs(Axes[i].x), Math.Abs(Axes[i].y), Math.Abs(Axes[i].z)) * H[i];
                return new Bounds(C, e * 2f);
            }
        }

        private static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        private static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static bool Overlap(Shape p, Shape q)
        {
            if (!p.IsBox && !q.IsBox) return SegSeg(p.A, p.B, q.A, q.B) <= (p.R + q.R) * (p.R + q.R);
            if (p.IsBox && q.IsBox) return BoxBox(p, q);
            var box = p.IsBox ? p : q; var cap = p.IsBox ? q : p;
            return box.SegDist2(cap.A, cap.B) <= cap.R * cap.R;
        }

        // ── Boxes ────────────────────────────────────────────────────────────
        private float[] Local(Vector3 p) { var v = p - C; return new[] { Vector3.Dot(v, Axes[0]), Vector3.Dot(v, Axes[1]), Vector3.Dot(v, Axes[2]) }; }

        private float Dist2(Vector3 p)
        {
            var l = Local(p); float d2 = 0f;
            for (int i = 0; i < 3; i++) { float o = Math.Max(Math.Abs(l[i]) - H[i], 0f); d2 += o * o; }
            return d2;
        }

        // Squared distance from segment a–b to the box; the distance along the segment is convex, so a ternary search finds it.
        private float SegDist2(Vector3 a, Vector3 b)
        {
            if ((b - a).sqrMagnitude < 1e-12f) return Dist2(a);
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60 && hi - lo > 1e-7f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Dist2(a + (b - a) * m1) <= Dist2(a + (b - a) * m2)) hi = m2; else lo = m1;
            }
            return Dist2(a + (b - a) * ((lo + hi) * 0.5f));
        }

        private float Project(Vector3 axis) =>
            H[0] * Math.Abs(Vector3.Dot(Axes[0], axis)) + H[1] * Math.Abs(Vector3.Dot(Axes[1], axis)) + H[2] * Math.Abs(Vector3.Dot(Axes[2], axis));

        private static bool BoxBox(Shape p, Shape q)
        {
            var d = q.C - p.C;
            bool Separates(Vector3 axis) => axis.sqrMagnitude > 1e-10f && Math.Abs(Vector3.Dot(d, axis)) > p.Project(axis) + q.Project(axis);
            for (int i = 0; i < 3; i++)
            {
                if (Separates(p.Axes[i]) || Separates(q.Axes[i])) return false;
                for (int j = 0; j < 3; j++) if (Separates(Vector3.Cross(p.Axes[i], q.Axes[j]))) return false;
            }
            return true;
        }

        // ── Segments ─────────────────────────────────────────────────────────
        private static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            const float eps = 1e-12f;
            if (a <= eps && e <= eps) return r.sqrMagnitude;
            if (a <= eps) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > eps ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).sqrMagnitude;
        }

        private Vector3 ClosestOnSegment(Vector3 p)
        {
            var ab = B - A; float l2 = ab.sqrMagnitude;
            return l2 < 1e-12f ? A : A + ab * Mathf.Clamp01(Vector3.Dot(p - A, ab) / l2);
        }

        // ── Rays (direction normalised); a ray starting inside a shape does not hit it, as in Unity ──
        public bool Raycast(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = Vector3.zero;
            if (IsBox) return RayBox(o, d, out t, out normal);
            if ((o - ClosestOnSegment(o)).sqrMagnitude < R * R) return false;
            RaySphere(o, d, A, R, ref t);
            RaySphere(o, d, B, R, ref t);
            var ab = B - A; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                var u = ab / len; var oc = o - A;
                var dp = d - u * Vector3.Dot(d, u); var ocp = oc - u * Vector3.Dot(oc, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, ocp), qc = Vector3.Dot(ocp, ocp) - R * R;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(oc + d * tc, u);
                    if (tc >= 0f && along >= 0f && along <= len && tc < t) t = tc;
                }
            }
            if (float.IsPositiveInfinity(t)) return false;
            var hit = o + d * t;
            normal = (hit - ClosestOnSegment(hit)).normalized;
            return true;
        }

        private static void RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, ref float t)
        {
            var oc = o - c; float b = Vector3.Dot(oc, d), disc = b * b - (oc.sqrMagnitude - r * r);
            if (disc < 0f) return;
            float ts = -b - (float)Math.Sqrt(disc);
            if (ts >= 0f && ts < t) t = ts;
        }

        private bool RayBox(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            var o = Local(origin);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity, sign = 0f; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float di = Vector3.Dot(dir, Axes[i]);
                if (Math.Abs(di) < 1e-9f) { if (Math.Abs(o[i]) > H[i]) return false; continue; }
                float t1 = (-H[i] - o[i]) / di, t2 = (H[i] - o[i]) / di, s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            t = tmin; normal = Axes[axis] * sign;
            return true;
        }
    }
}
