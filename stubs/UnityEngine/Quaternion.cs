// Stand-in for the Unity engine (UnityEngine): quaternion with the engine's conventions (Euler order Z, X, Y).
using System;

namespace UnityEngine
{
    public struct Quaternion : IEquatable<Quaternion>, IFormattable
    {
        public const float kEpsilon = 1e-6f;
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 p)
        {
            float x = q.x * 2, y = q.y * 2, z = q.z * 2, xx = q.x * x, yy = q.y * y, zz = q.z * z, xy = q.x * y, xz = q.x * z, yz = q.y * z, wx = q.w * x, wy = q.w * y, wz = q.w * z;
            return new Vector3((1 - (yy + zz)) * p.x + (xy - wz) * p.y + (xz + wy) * p.z,
                (xy + wz) * p.x + (1 - (xx + zz)) * p.y + (yz - wx) * p.z,
                (xz - wy) * p.x + (yz + wx) * p.y + (1 - (xx + yy)) * p.z);
        }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1 - kEpsilon;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1);
            return d > 1 - kEpsilon ? 0 : MathF.Acos(d) * 2 * Mathf.Rad2Deg;
        }
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion Normalize(Quaternion q)
        {
            float m = MathF.Sqrt(Dot(q, q));
            return m < Mathf.Epsilon ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
        // Rotates around Z, then X, then Y: q = qy * qx * qz.
        public static Quaternion Euler(float x, float y, float z)
        {
            float h = Mathf.Deg2Rad * .5f;
            return new Quaternion(0, MathF.Sin(y * h), 0, MathF.Cos(y * h)) * new Quaternion(MathF.Sin(x * h), 0, 0, MathF.Cos(x * h)) * new Quaternion(0, 0, MathF.Sin(z * h), MathF.Cos(z * h));
        }
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public Vector3 eulerAngles
        {
            get
            {
                double qx = x, qy = y, qz = z, qw = w, n = qx * qx + qy * qy + qz * qz + qw * qw, s = n > 0 ? 2 / n : 0;
                double m02 = s * (qx * qz + qw * qy), m22 = 1 - s * (qx * qx + qy * qy), m12 = s * (qy * qz - qw * qx);
                double c = Math.Sqrt(m02 * m02 + m22 * m22), ex = Math.Atan2(-m12, c), ey, ez;
                if (c > 1e-6) { ey = Math.Atan2(m02, m22); ez = Math.Atan2(s * (qx * qy + qw * qz), 1 - s * (qx * qx + qz * qz)); }
                else { ey = Math.Atan2(-s * (qx * qz - qw * qy), 1 - s * (qy * qy + qz * qz)); ez = 0; }
                return new Vector3(Positive(ex), Positive(ey), Positive(ez));
            }
            set => this = Euler(value);
        }
        static float Positive(double r)
        {
            float d = (float)(r * (180 / Math.PI)), flip = 0.0001f * Mathf.Rad2Deg;
            return d < -flip ? d + 360 : d > 360 - flip ? d - 360 : d;
        }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float m = axis.magnitude;
            if (m <= 1e-6f) return identity;
            float h = angle * Mathf.Deg2Rad * .5f, s = MathF.Sin(h) / m;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            float m = forward.magnitude;
            if (m < Vector3.kEpsilon) return identity;
            Vector3 z = forward / m, x = Vector3.Cross(upwards, z);
            float xm = x.magnitude;
            if (xm < Vector3.kEpsilon) return FromToRotation(Vector3.forward, z);
            x /= xm;
            return FromBasis(x, Vector3.Cross(z, x), z);
        }
        // The minimal rotation from one direction to another (Moeller-Hughes; a half turn for opposite ones).
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            float fm = from.magnitude, tm = to.magnitude;
            if (fm < Vector3.kEpsilon || tm < Vector3.kEpsilon) return identity;
            from /= fm; to /= tm;
            Vector3 v = Vector3.Cross(from, to);
            float e = Vector3.Dot(from, to);
            var r = new float[3, 3];
            if (Math.Abs(e) > 1 - 1e-6f)
            {
                Vector3 a = new(Math.Abs(from.x), Math.Abs(from.y), Math.Abs(from.z));
                Vector3 ax = a.x < a.y ? (a.x < a.z ? Vector3.right : Vector3.forward) : (a.y < a.z ? Vector3.up : Vector3.forward);
                Vector3 u = ax - from, t = ax - to;
                float c1 = 2 / Vector3.Dot(u, u), c2 = 2 / Vector3.Dot(t, t), c3 = c1 * c2 * Vector3.Dot(u, t);
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        r[i, j] = (i == j ? 1 : 0) - c1 * u[i] * u[j] - c2 * t[i] * t[j] + c3 * t[i] * u[j];
            }
            else
            {
                float h = 1 / (1 + e);
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        r[i, j] = h * v[i] * v[j] + (i == j ? e : 0);
                r[0, 1] -= v.z; r[1, 0] += v.z; r[0, 2] += v.y; r[2, 0] -= v.y; r[1, 2] -= v.x; r[2, 1] += v.x;
            }
            return FromMatrix(r);
        }
        internal static Quaternion FromBasis(Vector3 x, Vector3 y, Vector3 z) => FromMatrix(new float[3, 3] { { x.x, y.x, z.x }, { x.y, y.y, z.y }, { x.z, y.z, z.z } });
        // Rotation matrix m[row, col] to a unit quaternion.
        static Quaternion FromMatrix(float[,] m)
        {
            float t = m[0, 0] + m[1, 1] + m[2, 2];
            var q = new float[4];
            if (t > 0)
            {
                float r = MathF.Sqrt(t + 1);
                q[3] = .5f * r; r = .5f / r;
                q[0] = (m[2, 1] - m[1, 2]) * r; q[1] = (m[0, 2] - m[2, 0]) * r; q[2] = (m[1, 0] - m[0, 1]) * r;
            }
            else
            {
                int i = m[1, 1] > m[0, 0] ? 1 : 0;
                if (m[2, 2] > m[i, i]) i = 2;
                int j = (i + 1) % 3, k = (j + 1) % 3;
                float r = MathF.Sqrt(m[i, i] - m[j, j] - m[k, k] + 1);
                q[i] = .5f * r; r = .5f / r;
                q[3] = (m[k, j] - m[j, k]) * r; q[j] = (m[j, i] + m[i, j]) * r; q[k] = (m[k, i] + m[i, k]) * r;
            }
            return Normalize(new Quaternion(q[0], q[1], q[2], q[3]));
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0) { d = -d; b = new Quaternion(-b.x, -b.y, -b.z, -b.w); }
            float wa = 1 - t, wb = t;
            if (d < .9995f)
            {
                float th = MathF.Acos(d), s = MathF.Sin(th);
                wa = MathF.Sin((1 - t) * th) / s; wb = MathF.Sin(t * th) / s;
            }
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            return angle == 0 ? to : SlerpUnclamped(from, to, Math.Min(1, maxDegreesDelta / angle));
        }
        public bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object o) => o is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => ToString(null, null);
        public string ToString(string format, IFormatProvider p) => Vector3.Fmt(format, p, "F5", x, y, z, w);
    }
}
