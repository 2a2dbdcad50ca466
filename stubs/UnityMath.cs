// Stand-in for UnityEngine's value types (vectors, quaternions, matrices, colours, rectangles) and
// Mathf, with Unity's conventions: left-handed axes, column-vector matrices stored column by column,
// Euler angles applied Z, then X, then Y.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Abs(float value) => MathF.Abs(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Sqrt(float value) => MathF.Sqrt(value);
        public static float Tan(float value) => MathF.Tan(value);
        public static float DeltaAngle(float current, float target)
        {
            var delta = (target - current) % 360f;
            if (delta < 0) delta += 360f;
            return delta > 180f ? delta - 360f : delta;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Angle(Vector3 from, Vector3 to)
        {
            var denominator = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return denominator < 1e-15f ? 0 : MathF.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1, 1)) * Mathf.Rad2Deg;
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            var n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n < 1e-12f ? identity : new(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        static Quaternion Normalize(Quaternion q)
        {
            var n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n < 1e-12f ? identity : new(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var unit = axis.normalized;
            if (unit.sqrMagnitude == 0) return identity;
            var half = angle * Mathf.Deg2Rad * 0.5f;
            var s = MathF.Sin(half);
            return new(unit.x * s, unit.y * s, unit.z * s, MathF.Cos(half));
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var a = from.normalized;
            var b = to.normalized;
            if (a.sqrMagnitude == 0 || b.sqrMagnitude == 0) return identity;
            var dot = Vector3.Dot(a, b);
            if (dot < -0.999999f)
            {
                // Opposite vectors: half a turn about any axis at right angles to from.
                var axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180, axis);
            }
            var c = Vector3.Cross(a, b);
            return Normalize(new(c.x, c.y, c.z, 1 + dot));
        }

        /// <summary>Rotation whose columns are the given right, up and forward axes.</summary>
        internal static Quaternion FromAxes(Vector3 r, Vector3 u, Vector3 f)
        {
            float trace = r.x + u.y + f.z;
            Quaternion q;
            if (trace > 0)
            {
                var s = MathF.Sqrt(trace + 1) * 2;
                q = new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            else if (r.x > u.y && r.x > f.z)
            {
                var s = MathF.Sqrt(1 + r.x - u.y - f.z) * 2;
                q = new(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            else if (u.y > f.z)
            {
                var s = MathF.Sqrt(1 + u.y - r.x - f.z) * 2;
                q = new((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            else
            {
                var s = MathF.Sqrt(1 + f.z - r.x - u.y) * 2;
                q = new((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
            }
            return Normalize(q);
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            // Unity also logs a message when the forward vector is zero; this stub returns
            // identity without one.
            if (f.sqrMagnitude == 0) return identity;
            var r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude == 0) return FromToRotation(Vector3.forward, f);
            return FromAxes(r, Vector3.Cross(f, r), f);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            var dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0) { b = new(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            float wa, wb;
            if (dot > 0.9995f) { wa = 1 - t; wb = t; }
            else
            {
                var theta = MathF.Acos(dot);
                var sin = MathF.Sin(theta);
                wa = MathF.Sin((1 - t) * theta) / sin;
                wb = MathF.Sin(t * theta) / sin;
            }
            return Normalize(new(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            var dot = MathF.Min(MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1);
            return dot > 0.999999f ? 0 : MathF.Acos(dot) * 2 * Mathf.Rad2Deg;
        }

        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public Vector3 eulerAngles
        {
            get
            {
                var f = this * Vector3.forward;
                var r = this * Vector3.right;
                var u = this * Vector3.up;
                static float Wrap(float degrees) => (degrees % 360 + 360) % 360;
                return new(Wrap(MathF.Asin(Mathf.Clamp(-f.y, -1, 1)) * Mathf.Rad2Deg),
                    Wrap(MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg), Wrap(MathF.Atan2(r.y, u.y) * Mathf.Rad2Deg));
            }
        }

        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
    }

    /// <summary>Column-vector matrix; fields are laid out column by column as Unity stores them.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        /// <summary>Index = row + column * 4.</summary>
        public unsafe float this[int index]
        {
            get { if ((uint)index > 15) throw new IndexOutOfRangeException(); fixed (float* p = &m00) return p[index]; }
            set { if ((uint)index > 15) throw new IndexOutOfRangeException(); fixed (float* p = &m00) p[index] = value; }
        }

        // The column-major layout equals System.Numerics' row-major layout of the transpose.
        System.Numerics.Matrix4x4 Transposed => Unsafe.As<Matrix4x4, System.Numerics.Matrix4x4>(ref this);
        static Matrix4x4 From(System.Numerics.Matrix4x4 m) => Unsafe.As<System.Numerics.Matrix4x4, Matrix4x4>(ref m);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => From(b.Transposed * a.Transposed);

        public Matrix4x4 inverse => System.Numerics.Matrix4x4.Invert(Transposed, out var result) ? From(result) : default;

        public Quaternion rotation => Quaternion.FromAxes(
            new Vector3(m00, m10, m20).normalized, new Vector3(m01, m11, m21).normalized, new Vector3(m02, m12, m22).normalized);

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var r = rotation * new Vector3(scale.x, 0, 0);
            var u = rotation * new Vector3(0, scale.y, 0);
            var f = rotation * new Vector3(0, 0, scale.z);
            return new()
            {
                m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z,
                m02 = f.x, m12 = f.y, m22 = f.z, m03 = position.x, m13 = position.y, m23 = position.z, m33 = 1
            };
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }
}
