// Stand-in for the Unity.Mathematics package: float2/float3/float4, quaternion and the math functions
// the game calls, doing the real maths (right-handed Unity conventions: y up, z forward).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float2 : IEquatable<float2>
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = v; y = v; }
        public static readonly float2 zero = default;
        public static implicit operator float2(float v) => new float2(v);
        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        public static float2 operator *(float2 a, float s) => new float2(a.x * s, a.y * s);
        public static float2 operator *(float s, float2 a) => new float2(a.x * s, a.y * s);
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);
        public static float2 operator /(float2 a, float s) => new float2(a.x / s, a.y / s);
        public bool Equals(float2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is float2 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float2 xy, float z) { x = xy.x; y = xy.y; this.z = z; }
        public float3(float v) { x = v; y = v; z = v; }
        public static readonly float3 zero = default;
        public float2 xz { get => new float2(x, z); set { x = value.x; z = value.y; } }
        public float2 xy { get => new float2(x, y); set { x = value.x; y = value.y; } }
        /// <summary>
        /// Any index other than 0 or 1 reads or writes z here; Unity.Mathematics checks the range
        /// (when its safety checks are on) and throws instead.
        /// </summary>
        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
        public static implicit operator float3(float v) => new float3(v);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float s) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator *(float s, float3 a) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator /(float3 a, float s) => new float3(a.x / s, a.y / s, a.z / s);
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    [Serializable]
    public struct float4 : IEquatable<float4>
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public float3 xyz => new float3(x, y, z);
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator -(float4 a) => new float4(-a.x, -a.y, -a.z, -a.w);
        public static float4 operator *(float4 a, float s) => new float4(a.x * s, a.y * s, a.z * s, a.w * s);
        public static float4 operator *(float s, float4 a) => a * s;
        public static float4 operator /(float4 a, float s) => new float4(a.x / s, a.y / s, a.z / s, a.w / s);
        public bool Equals(float4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is float4 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    /// <summary>A unit quaternion; <c>value</c> holds (x, y, z, w).</summary>
    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;
        public quaternion(float4 value) { this.value = value; }
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public static quaternion AxisAngle(float3 axis, float angle)
        {
            float s = MathF.Sin(angle * 0.5f), c = MathF.Cos(angle * 0.5f);
            // This stub normalizes the axis, and a zero axis stays zero, so the result is then (0,
            // 0, 0, cos(angle/2)); Unity.Mathematics uses the axis as given and expects it to be
            // unit length.
            axis = math.normalizesafe(axis);
            return new quaternion(axis.x * s, axis.y * s, axis.z * s, c);
        }
        public static quaternion RotateX(float angle) => new quaternion(MathF.Sin(angle * 0.5f), 0f, 0f, MathF.Cos(angle * 0.5f));
        public static quaternion RotateY(float angle) => new quaternion(0f, MathF.Sin(angle * 0.5f), 0f, MathF.Cos(angle * 0.5f));
        public static quaternion RotateZ(float angle) => new quaternion(0f, 0f, MathF.Sin(angle * 0.5f), MathF.Cos(angle * 0.5f));
        /// <summary>Euler angles in radians, applied in Z, X, Y order (Unity's default).</summary>
        public static quaternion Euler(float3 xyz) => math.mul(RotateY(xyz.y), math.mul(RotateX(xyz.x), RotateZ(xyz.z)));
        public static quaternion Euler(float x, float y, float z) => Euler(new float3(x, y, z));

        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 t = math.normalize(math.cross(up, forward));
            return new quaternion(FromBasis(t, math.cross(forward, t), forward));
        }

        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float fl = math.length(forward);
            if (fl < 1e-12f) return identity;
            forward /= fl;
            float3 t = math.cross(up, forward);
            // When forward and up are parallel, this stub builds the frame from world up, or from
            // world x if forward is near vertical; Unity.Mathematics returns identity in that
            // case.
            if (math.lengthsq(t) < 1e-12f)
            {
                t = math.cross(math.abs(forward.y) < 0.99f ? new float3(0, 1, 0) : new float3(1, 0, 0), forward);
            }
            t = math.normalize(t);
            return new quaternion(FromBasis(t, math.cross(forward, t), forward));
        }

        // Rotation whose columns are the right, up and forward axes.
        static float4 FromBasis(float3 r, float3 u, float3 f)
        {
            float trace = r.x + u.y + f.z;
            float4 q;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                q = new float4((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            else if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                q = new float4(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            else if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                q = new float4((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
                q = new float4((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
            }
            float l = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return q / l;
        }

        public bool Equals(quaternion o) => value.Equals(o.value);
        public override bool Equals(object o) => o is quaternion q && Equals(q);
        public override int GetHashCode() => value.GetHashCode();
    }

    public static class math
    {
        public const float PI = 3.14159265358979f;
        public const float TAU = 6.28318530717959f;

        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float acos(float x) => MathF.Acos(x);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float pow(float x, float y) => MathF.Pow(x, y);
        public static float abs(float x) => MathF.Abs(x);
        /// <summary>
        /// Math.Abs throws OverflowException for int.MinValue; Unity.Mathematics returns
        /// int.MinValue there without throwing.
        /// </summary>
        public static int abs(int x) => Math.Abs(x);
        public static float3 abs(float3 v) => new float3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        public static float sign(float x) => x > 0f ? 1f : x < 0f ? -1f : 0f;
        public static float2 sign(float2 v) => new float2(sign(v.x), sign(v.y));
        public static float smoothstep(float a, float b, float x)
        {
            float t = saturate((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
        public static float2 float2(float x, float y) => new float2(x, y);
        public static float floor(float x) => MathF.Floor(x);
        public static float ceil(float x) => MathF.Ceiling(x);
        public static float round(float x) => MathF.Round(x, MidpointRounding.ToEven);
        public static float degrees(float r) => r * (180f / PI);
        public static float radians(float d) => d * (PI / 180f);

        public static float min(float a, float b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
        public static int min(int a, int b) => a < b ? a : b;
        public static int max(int a, int b) => a > b ? a : b;
        public static float2 min(float2 a, float2 b) => new float2(min(a.x, b.x), min(a.y, b.y));
        public static float2 max(float2 a, float2 b) => new float2(max(a.x, b.x), max(a.y, b.y));
        public static float3 min(float3 a, float3 b) => new float3(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z));
        public static float3 max(float3 a, float3 b) => new float3(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z));
        public static float cmax(float2 v) => max(v.x, v.y);
        public static float cmax(float3 v) => max(max(v.x, v.y), v.z);
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float3 clamp(float3 x, float3 a, float3 b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float2 lerp(float2 a, float2 b, float t) => a + (b - a) * t;
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;

        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float2 v) => dot(v, v);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float2 v) => MathF.Sqrt(dot(v, v));
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));
        public static float distance(float2 a, float2 b) => length(a - b);
        public static float distance(float3 a, float3 b) => length(a - b);
        public static float distancesq(float2 a, float2 b) => lengthsq(a - b);
        public static float distancesq(float3 a, float3 b) => lengthsq(a - b);
        public static float2 normalize(float2 v) => v / length(v);
        public static float3 normalize(float3 v) => v / length(v);
        public static float2 normalizesafe(float2 v, float2 fallback = default)
        {
            float l = lengthsq(v);
            return l > 1.17549435e-38f ? v / MathF.Sqrt(l) : fallback;
        }
        public static float3 normalizesafe(float3 v, float3 fallback = default)
        {
            float l = lengthsq(v);
            return l > 1.17549435e-38f ? v / MathF.Sqrt(l) : fallback;
        }

        public static quaternion normalize(quaternion q) => new quaternion(q.value / MathF.Sqrt(dot(q.value, q.value)));
        public static quaternion normalizesafe(quaternion q)
        {
            float l = dot(q.value, q.value);
            return l > 1.17549435e-38f ? new quaternion(q.value / MathF.Sqrt(l)) : quaternion.identity;
        }
        /// <summary>
        /// Gives only the conjugate, which is the inverse only for a unit quaternion;
        /// Unity.Mathematics also divides by the squared length, so its result is right for any
        /// non-zero quaternion.
        /// </summary>
        public static quaternion inverse(quaternion q) => new quaternion(-q.value.x, -q.value.y, -q.value.z, q.value.w);

        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value, q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        public static float3 mul(quaternion q, float3 v) => rotate(q, v);

        public static float3 rotate(quaternion q, float3 v)
        {
            float3 u = q.value.xyz;
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }

        public static float3 forward() => new float3(0f, 0f, 1f);
        public static float3 forward(quaternion q) => rotate(q, new float3(0f, 0f, 1f));

        public static quaternion slerp(quaternion a, quaternion b, float t)
        {
            float4 p = a.value, q = b.value;
            float d = dot(p, q);
            if (d < 0f) { q = -q; d = -d; }
            if (d > 0.9995f) return normalize(new quaternion(p + (q - p) * t));
            float th = MathF.Acos(d), s = MathF.Sin(th);
            return new quaternion(p * (MathF.Sin((1f - t) * th) / s) + q * (MathF.Sin(t * th) / s));
        }
    }
}
