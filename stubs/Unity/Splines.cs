// Stand-in for the Unity Splines package (UnityEngine.Splines): a Spline of cubic Bézier knots,
// open or closed, with AutoSmooth tangents worked out from the neighbouring knots, its length, and
// SplineUtility.EvaluatePosition over a 0..1 parameter spread by curve length.
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    /// <summary>
    /// Knots and their tangent modes are kept in parallel lists, and each knot's tangents are
    /// worked out only when it is read: AutoSmooth tangents point along next minus previous, each a
    /// third of the distance to that neighbour, and Linear ones are zero. Curves join consecutive
    /// knots, and the last knot to the first when Closed. Curve lengths are summed from 32 straight
    /// segments, and EvaluatePosition maps t through those lengths to a curve and its Bézier
    /// parameter.
    /// </summary>
    public enum TangentMode { AutoSmooth = 0, Linear = 1, Mirrored = 2, Continuous = 3, Broken = 4 }

    public partial struct BezierKnot
    {
        public float3 Position;
        public float3 TangentIn;
        public float3 TangentOut;
        public quaternion Rotation;

        public BezierKnot(float3 position) : this(position, float3.zero, float3.zero, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation)
        {
            Position = position;
            TangentIn = tangentIn;
            TangentOut = tangentOut;
            Rotation = rotation;
        }
    }

    public partial class Spline
    {
        readonly List<BezierKnot> m_Knots = new();
        readonly List<TangentMode> m_Modes = new();

        public bool Closed { get; set; }
        public int Count => m_Knots.Count;
        public BezierKnot this[int index] => Knot(index);

        public void Add(BezierKnot knot) => Add(knot, TangentMode.Broken);
        public void Add(BezierKnot knot, TangentMode mode)
        {
            m_Knots.Add(knot);
            m_Modes.Add(mode);
        }

        /// <summary>The knot with its tangents (AutoSmooth: along next - previous, a third of each side's span).</summary>
        BezierKnot Knot(int i)
        {
            BezierKnot k = m_Knots[i];
            if (m_Modes[i] == TangentMode.Linear) return new BezierKnot(k.Position, float3.zero, float3.zero, k.Rotation);
            if (m_Modes[i] != TangentMode.AutoSmooth) return k;
            int n = m_Knots.Count;
            bool hasPrev = Closed || i > 0, hasNext = Closed || i < n - 1;
            float3 prev = hasPrev ? m_Knots[(i - 1 + n) % n].Position : k.Position;
            float3 next = hasNext ? m_Knots[(i + 1) % n].Position : k.Position;
            float3 dir = math.normalizesafe(next - prev);
            float3 tin = -dir * (math.distance(prev, k.Position) / 3f);
            float3 tout = dir * (math.distance(k.Position, next) / 3f);
            return new BezierKnot(k.Position, tin, tout, k.Rotation);
        }

        internal int CurveCount => m_Knots.Count < 2 ? 0 : Closed ? m_Knots.Count : m_Knots.Count - 1;

        internal float3 EvaluateCurve(int curve, float t)
        {
            BezierKnot a = Knot(curve), b = Knot((curve + 1) % m_Knots.Count);
            float3 p0 = a.Position, p1 = a.Position + a.TangentOut, p2 = b.Position + b.TangentIn, p3 = b.Position;
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }

        internal float CurveLength(int curve)
        {
            const int steps = 32;
            float length = 0f;
            float3 last = EvaluateCurve(curve, 0f);
            for (int s = 1; s <= steps; s++)
            {
                float3 p = EvaluateCurve(curve, s / (float)steps);
                length += math.distance(last, p);
                last = p;
            }
            return length;
        }

        public float GetLength()
        {
            float total = 0f;
            for (int c = 0; c < CurveCount; c++) total += CurveLength(c);
            return total;
        }
    }

    public static partial class SplineUtility
    {
        /// <summary>The point at t (0..1): t picks a distance along the spline's curves, then the Bézier parameter inside that curve.</summary>
        public static float3 EvaluatePosition(Spline spline, float t)
        {
            int curves = spline.CurveCount;
            if (curves == 0) return spline.Count > 0 ? spline[0].Position : float3.zero;
            t = spline.Closed ? t - MathF.Floor(t) : math.saturate(t);
            var lengths = new float[curves];
            float total = 0f;
            for (int c = 0; c < curves; c++) total += lengths[c] = spline.CurveLength(c);
            float target = t * total;
            for (int c = 0; c < curves; c++)
            {
                if (target <= lengths[c] || c == curves - 1)
                    return spline.EvaluateCurve(c, lengths[c] > 0f ? math.saturate(target / lengths[c]) : 0f);
                target -= lengths[c];
            }
            return spline.EvaluateCurve(curves - 1, 1f);
        }
    }
}
