// Stand-in for Unity's math types (Vector2, Vector3, Quaternion, Mathf): computed for real.
// Unity's conventions: left-handed, Y up, Z forward, angles in degrees, Euler order Z then X then Y.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => (x * x) + (y * y);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector2 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public static Vector2 ClampMagnitude(Vector2 v, float max)
        {
            float m = v.magnitude;
            return m > max && m > 0f ? v * (max / m) : v;
        }

        /// <summary>
        /// Only scaling and division are defined for Vector2 here; Unity's Vector2 also has
        /// addition, subtraction and more.
        /// </summary>
        public static Vector2 operator *(Vector2 a, float k) => new Vector2(a.x * k, a.y * k);
        public static Vector2 operator /(Vector2 a, float k) => new Vector2(a.x / k, a.y / k);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => (x * x) + (y * y) + (z * z);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }
        public void Normalize() => this = normalized;

        public static float Dot(Vector3 a, Vector3 b) => (a.x * b.x) + (a.y * b.y) + (a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3((a.y * b.z) - (a.z * b.y), (a.z * b.x) - (a.x * b.z), (a.x * b.y) - (a.y * b.x));
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + ((b - a) * t);

        public static Vector3 ClampMagnitude(Vector3 v, float max)
        {
            float m = v.magnitude;
            return m > max && m > 0f ? v * (max / m) : v;
        }

        public static Vector3 MoveTowards(Vector3 from, Vector3 to, float maxStep)
        {
            Vector3 d = to - from;
            float m = d.magnitude;
            return m <= maxStep || m == 0f ? to : from + (d * (maxStep / m));
        }

        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float n2 = normal.sqrMagnitude;
            return n2 < 1e-12f ? v : v - (normal * (Dot(v, normal) / n2));
        }

        // Angle in degrees between two directions, 0..180.
        public static float Angle(Vector3 a, Vector3 b)
        {
            float den = MathF.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            if (den < 1e-15f) return 0f;
            return MathF.Acos(Mathf.Clamp(Dot(a, b) / den, -1f, 1f)) * Mathf.Rad2Deg;
        }

        // Spherical between directions (turning a toward b), lengths blended linearly.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-6f || lb < 1e-6f) return Lerp(a, b, t);
            Vector3 na = a / la, nb = b / lb;
            float ang = Angle(na, nb);
            Vector3 axis = Cross(na, nb);
            if (axis.sqrMagnitude < 1e-12f)
            {
                if (Dot(na, nb) > 0f) return LerpUnclamped(a, b, t);
                axis = Cross(na, MathF.Abs(na.x) < 0.9f ? right : up);   // opposite: any perpendicular axis
            }
            return (Quaternion.AngleAxis(ang * t, axis) * na) * (la + ((lb - la) * t));
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator *(float k, Vector3 a) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator /(Vector3 a, float k) => new Vector3(a.x / k, a.y / k, a.z / k);
        // Equal when closer than 1e-5 (float noise is not a difference).
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public string ToString(string format) =>
            $"({x.ToString(format, CultureInfo.InvariantCulture)}, {y.ToString(format, CultureInfo.InvariantCulture)}, {z.ToString(format, CultureInfo.InvariantCulture)})";
        public override string ToString() => ToString("F2");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Turning by +angle about an axis (the usual q = cos(a/2) + sin(a/2)·axis); about Y it turns +Z toward +X.
        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude == 0f) return identity;
            float h = degrees * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(h));
        }

        // Z first, then X, then Y (each about the world axes): q = Y * X * Z.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        // The same decomposition back, each angle in 0..360.
        public Vector3 eulerAngles
        {
            get
            {
                Rows(out float m00, out _, out float m02, out float m10, out float m11, out float m12, out float m20, out _, out float m22);
                float cx = MathF.Sqrt((m10 * m10) + (m11 * m11));   // |cos x|
                float ex = MathF.Atan2(-m12, cx), ey, ez;
                if (cx > 1e-6f)
                {
                    ey = MathF.Atan2(m02, m22);
                    ez = MathF.Atan2(m10, m11);
                }
                else
                {
                    ey = MathF.Atan2(-m20, m00);   // pitched straight up or down: put all the turn in Y
                    ez = 0f;
                }
                return new Vector3(Wrap360(ex * Mathf.Rad2Deg), Wrap360(ey * Mathf.Rad2Deg), Wrap360(ez * Mathf.Rad2Deg));
            }
        }

        static float Wrap360(float a)
        {
            a = Mathf.Repeat(a, 360f);
            return a >= 359.9999f ? 0f : a;
        }

        // The rotation matrix of a unit quaternion, row by row.
        void Rows(out float m00, out float m01, out float m02, out float m10, out float m11, out float m12,
                  out float m20, out float m21, out float m22)
        {
            Quaternion q = Norm(this);
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z, wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
            m00 = 1f - (2f * (yy + zz)); m01 = 2f * (xy - wz); m02 = 2f * (xz + wy);
            m10 = 2f * (xy + wz); m11 = 1f - (2f * (xx + zz)); m12 = 2f * (yz - wx);
            m20 = 2f * (xz - wy); m21 = 2f * (yz + wx); m22 = 1f - (2f * (xx + yy));
        }

        static Quaternion Norm(Quaternion q)
        {
            float n = MathF.Sqrt((q.x * q.x) + (q.y * q.y) + (q.z * q.z) + (q.w * q.w));
            return n < 1e-12f ? identity : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        // From an orthonormal basis (the columns of a rotation matrix).
        static Quaternion FromBasis(Vector3 c0, Vector3 c1, Vector3 c2)
        {
            float m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z;
            float tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0f)
            {
                float s = MathF.Sqrt(tr + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Norm(q);
        }

        // +Z turned onto forward, +Y as near to up as it can be.
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            // A zero forward gives identity without any message; Unity also returns identity but
            // logs that the look rotation viewing vector is zero.
            if (f.sqrMagnitude == 0f) return identity;
            Vector3 r = Vector3.Cross(up, f);
            if (r.sqrMagnitude < 1e-10f) return FromToRotation(Vector3.forward, f);   // up along forward: no roll to keep
            r = r.normalized;
            return FromBasis(r, Vector3.Cross(f, r), f);
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        // The shortest turn that takes direction a onto direction b.
        public static Quaternion FromToRotation(Vector3 a, Vector3 b)
        {
            Vector3 na = a.normalized, nb = b.normalized;
            Vector3 axis = Vector3.Cross(na, nb);
            float d = Vector3.Dot(na, nb);
            if (axis.sqrMagnitude < 1e-12f)
            {
                if (d > 0f) return identity;
                Vector3 perp = Vector3.Cross(na, MathF.Abs(na.x) < 0.9f ? Vector3.right : Vector3.up);
                return AngleAxis(180f, perp);
            }
            return AngleAxis(Vector3.Angle(na, nb), axis);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = (q.x * q.x) + (q.y * q.y) + (q.z * q.z) + (q.w * q.w);
            return n < 1e-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        static float Dot(Quaternion a, Quaternion b) => (a.x * b.x) + (a.y * b.y) + (a.z * b.z) + (a.w * b.w);

        // Angle in degrees of the turn between two rotations.
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = MathF.Min(MathF.Abs(Dot(Norm(a), Norm(b))), 1f);
            return d > 0.999999f ? 0f : 2f * MathF.Acos(d) * Mathf.Rad2Deg;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            a = Norm(a); b = Norm(b);
            float d = Dot(a, b);
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }   // the short way round
            float ka, kb;
            if (d > 0.9995f) { ka = 1f - t; kb = t; }
            else
            {
                float th = MathF.Acos(d), s = MathF.Sin(th);
                ka = MathF.Sin((1f - t) * th) / s;
                kb = MathF.Sin(t * th) / s;
            }
            return Norm(new Quaternion((a.x * ka) + (b.x * kb), (a.y * ka) + (b.y * kb), (a.z * ka) + (b.z * kb), (a.w * ka) + (b.w * kb)));
        }

        // a * b: turn by b first, then by a.
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            (a.w * b.x) + (a.x * b.w) + (a.y * b.z) - (a.z * b.y),
            (a.w * b.y) - (a.x * b.z) + (a.y * b.w) + (a.z * b.x),
            (a.w * b.z) + (a.x * b.y) - (a.y * b.x) + (a.z * b.w),
            (a.w * b.w) - (a.x * b.x) - (a.y * b.y) - (a.z * b.z));

        // q v q*, written out: v + 2w(u×v) + 2u×(u×v).
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + (t * q.w) + Vector3.Cross(u, t);
        }

        // Equal when they turn the same way (q and -q are the same turn), within float noise.
        public static bool operator ==(Quaternion a, Quaternion b) => MathF.Abs(Dot(Norm(a), Norm(b))) > 0.999999f;
        /// <summary>
        /// The == above takes the absolute dot of normalized copies, so q and -q are equal here;
        /// Unity compares the raw dot of the quaternions as given, so there they are not.
        /// </summary>
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float v) => MathF.Abs(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Exp(float v) => MathF.Exp(v);
        public static float Log10(float v) => MathF.Log10(v);
        public static float Sign(float v) => v >= 0f ? 1f : -1f;
        public static float Ceil(float v) => MathF.Ceiling(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static float Round(float v) => MathF.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)MathF.Round(v, MidpointRounding.ToEven);

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] v)
        {
            float m = v.Length > 0 ? v[0] : 0f;
            foreach (float f in v) if (f > m) m = f;
            return m;
        }

        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + ((b - a) * Clamp01(t));
        public static float MoveTowards(float from, float to, float maxStep) =>
            Abs(to - from) <= maxStep ? to : from + (Sign(to - from) * maxStep);
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - (2f * t));
            return from + ((to - from) * t);
        }

        // t wrapped into 0..length (also for negative t).
        public static float Repeat(float t, float length) => Clamp(t - (MathF.Floor(t / length) * length), 0f, length);

        // The signed shortest turn from a to b, -180..180.
        public static float DeltaAngle(float a, float b)
        {
            float d = Repeat(b - a, 360f);
            return d > 180f ? d - 360f : d;
        }
        public static float LerpAngle(float a, float b, float t) => a + (DeltaAngle(a, b) * Clamp01(t));
    }
}
