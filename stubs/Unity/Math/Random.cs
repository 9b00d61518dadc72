// Part of the Unity engine stand-in for BrasaVia: UnityEngine.Random, static random numbers from one generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly object Gate = new object();
        private static System.Random _rng = new System.Random();

        public static void InitState(int seed)
        {
            // A seed gives System.Random's sequence, so the numbers after InitState differ from
            // those Unity produces for the same seed.
            lock (Gate) _rng = new System.Random(seed);
        }

        // A float in [0,1], both ends included.
        public static float value
        {
            get
            {
                const long steps = 1L << 24;
                lock (Gate) return (float)(_rng.NextInt64(0, steps + 1) / (double)steps);
            }
        }

        // Integer in [minInclusive, maxExclusive); minInclusive when the range is empty.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (Gate) return _rng.Next(minInclusive, maxExclusive);
        }

        // Float in [minInclusive, maxInclusive].
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        public static Vector3 onUnitSphere
        {
            get
            {
                double z, phi;
                lock (Gate)
                {
                    z = _rng.NextDouble() * 2.0 - 1.0;
                    phi = _rng.NextDouble() * 2.0 * Math.PI;
                }
                double r = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
                return new Vector3((float)(r * Math.Cos(phi)), (float)(r * Math.Sin(phi)), (float)z);
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 dir = onUnitSphere;
                double u;
                lock (Gate) u = _rng.NextDouble();
                return dir * (float)Math.Cbrt(u);
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                double u, phi;
                lock (Gate)
                {
                    u = _rng.NextDouble();
                    phi = _rng.NextDouble() * 2.0 * Math.PI;
                }
                double r = Math.Sqrt(u);
                return new Vector2((float)(r * Math.Cos(phi)), (float)(r * Math.Sin(phi)));
            }
        }

        // A uniformly distributed rotation (Shoemake's method).
        public static Quaternion rotation
        {
            get
            {
                double u1, u2, u3;
                lock (Gate)
                {
                    u1 = _rng.NextDouble();
                    u2 = _rng.NextDouble() * 2.0 * Math.PI;
                    u3 = _rng.NextDouble() * 2.0 * Math.PI;
                }
                double a = Math.Sqrt(1.0 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)),
                    (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }
    }
}
