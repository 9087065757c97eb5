using UnityEngine;

namespace CorewoodFortified
{
    /// <summary>
    /// A rope's curve between two posts, as a function of distance along it.
    /// Used for moving the rider and for checks, and sampled into a polyline
    /// for the visual.
    /// </summary>
    internal sealed class RopePath
    {
        // Samples used to map distance back onto the curve.
        private const int Samples = 64;

        public readonly Vector3 A;
        public readonly Vector3 B;
        public readonly float SagDepth;
        public readonly float Length;

        /// <summary>
        /// Cumulative arc length at Samples+1 evenly spaced t values; it rises monotonically and
        /// TAt searches it.
        /// </summary>
        private readonly float[] m_distance = new float[Samples + 1];

        public RopePath(Vector3 a, Vector3 b, float sagFactor)
        {
            A = a;
            B = b;
            // The sag depth is a fraction of the span, with a negative factor treated as zero. For
            // example, a factor of 0.05 on a 40 m span gives 2 m of sag at the middle.
            SagDepth = Mathf.Max(0f, sagFactor) * Vector3.Distance(a, b);

            Vector3 previous = A;
            m_distance[0] = 0f;
            for (int i = 1; i <= Samples; i++)
            {
                Vector3 p = PointT(i / (float)Samples);
                m_distance[i] = m_distance[i - 1] + Vector3.Distance(previous, p);
                previous = p;
            }
            // Held to at least 0.01 so that callers dividing by Length never divide by zero when A
            // equals B.
            Length = Mathf.Max(0.01f, m_distance[Samples]);
        }

        /// <summary>The point at parameter t, from 0 on A's side to 1 on B's.</summary>
        public Vector3 PointT(float t)
        {
            t = Mathf.Clamp01(t);
            // A parabola that is 0 at both ends and dips SagDepth at t = 0.5.
            return Vector3.LerpUnclamped(A, B, t)
                   + Vector3.down * (4f * SagDepth * t * (1f - t));
        }

        /// <summary>The parameter for a distance along the rope.</summary>
        public float TAt(float s)
        {
            if (s <= 0f)
            {
                return 0f;
            }
            if (s >= Length)
            {
                return 1f;
            }
            int lo = 0;
            int hi = Samples;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (m_distance[mid] <= s)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            // Interpolates linearly within one sample segment; a zero-length segment maps to its
            // start.
            float span = m_distance[hi] - m_distance[lo];
            float f = span > 1e-5f ? (s - m_distance[lo]) / span : 0f;
            return (lo + f) / Samples;
        }

        public Vector3 PointAt(float s)
        {
            return PointT(TAt(s));
        }

        /// <summary>Direction of travel along the rope at distance s.</summary>
        public Vector3 TangentAt(float s)
        {
            float t = TAt(s);
            // The derivative of PointT with respect to t: the sag term's derivative is
            // -4*SagDepth*(1-2t), which is the same as up * 4*SagDepth*(2t-1).
            Vector3 d = (B - A) + Vector3.up * (4f * SagDepth * (2f * t - 1f));
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
        }

        /// <summary>True when p is within tolerance of either end.</summary>
        public bool HasEnd(Vector3 p, float tolerance)
        {
            float t2 = tolerance * tolerance;
            return (A - p).sqrMagnitude <= t2 || (B - p).sqrMagnitude <= t2;
        }

        /// <summary>The end farther from p.</summary>
        public Vector3 OtherEnd(Vector3 p)
        {
            return (A - p).sqrMagnitude <= (B - p).sqrMagnitude ? B : A;
        }

        public void Fill(Vector3[] points)
        {
            // Needs at least two points; with one, last is zero and i/last is NaN.
            int last = points.Length - 1;
            for (int i = 0; i <= last; i++)
            {
                points[i] = PointT((float)i / last);
            }
        }

        public float ClosestT(Vector3 p)
        {
            // Projection onto the straight A-B line, refined along the
            // parabola, four steps. Fine for grabbing and mounting a rope.
            Vector3 ab = B - A;
            float t = Mathf.Clamp01(Vector3.Dot(p - A, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
            for (int i = 0; i < 4; i++)
            {
                // The same curve derivative as in TangentAt, used here for Newton-style steps
                // towards the closest point.
                Vector3 tangent = ab + Vector3.down * (4f * SagDepth * (1f - 2f * t));
                float proj = Vector3.Dot(p - PointT(t), tangent) / Mathf.Max(1e-4f, tangent.sqrMagnitude);
                t = Mathf.Clamp01(t + proj);
            }
            return t;
        }

        public float DistanceAtT(float t)
        {
            // The along-rope distance from the parameter, by bisection over
            // the same map used by TAt. 24 steps is plenty.
            float lo = 0f;
            float hi = Length;
            for (int i = 0; i < 24; i++)
            {
                float mid = (lo + hi) * 0.5f;
                // Relies on TAt rising with distance; the result is within Length / 2^24 of the
                // exact inverse.
                if (TAt(mid) < t)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            return (lo + hi) * 0.5f;
        }
    }
}
