// Stand-in for the Unity engine (UnityEngine): 4x4 matrix, column-major fields, Unity's TRS/decomposition semantics.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public float this[int i]
        {
            get => (uint)i < 16 ? Unsafe.Add(ref m00, i) : throw new IndexOutOfRangeException("Invalid matrix index!");
            set { if ((uint)i >= 16) throw new IndexOutOfRangeException("Invalid matrix index!"); Unsafe.Add(ref m00, i) = value; }
        }
        public float this[int row, int column] { get => this[row + column * 4]; set => this[row + column * 4] = value; }
        public static Matrix4x4 zero => default;
        public static Matrix4x4 identity { get { var m = default(Matrix4x4); m.m00 = m.m11 = m.m22 = m.m33 = 1; return m; } }
        public Vector4 GetColumn(int i) => new(this[0, i], this[1, i], this[2, i], this[3, i]);
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = default(Matrix4x4);
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }
        public static Vector4 operator *(Matrix4x4 m, Vector4 v)
        {
            var o = default(Vector4);
            for (int r = 0; r < 4; r++) o[r] = m[r, 0] * v.x + m[r, 1] * v.y + m[r, 2] * v.z + m[r, 3] * v.w;
            return o;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(m03, m13, m23);
        public Vector3 MultiplyVector(Vector3 v) => new(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = identity;
            for (int c = 0; c < 3; c++)
            {
                var e = Vector3.zero; e[c] = s[c];
                Vector3 col = q * e;
                m[0, c] = col.x; m[1, c] = col.y; m[2, c] = col.z;
            }
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }
        public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);
        // General inverse by Gauss-Jordan with partial pivoting; a singular matrix gives zero.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (Math.Abs(a[p, c]) < 1e-30) return zero;
                    for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
                    double d = a[c, c];
                    for (int k = 0; k < 8; k++) a[c, k] /= d;
                    for (int r = 0; r < 4; r++)
                        if (r != c && a[r, c] != 0) { double f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
                }
                var m = default(Matrix4x4);
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = (float)a[r, c + 4];
                return m;
            }
        }
        float Det3 => Vector3.Dot(Vector3.Cross(GetColumn(0), GetColumn(1)), GetColumn(2));
        // Column lengths; a mirroring matrix reports a negative x scale (TRS with scale.x < 0 round-trips).
        public Vector3 lossyScale
        {
            get
            {
                var s = new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
                if (Det3 < 0) s.x = -s.x;
                return s;
            }
        }
        // The 3x3 part orthonormalized (Gram-Schmidt), mirroring removed from x as in lossyScale.
        public Quaternion rotation
        {
            get
            {
                Vector3 x = ((Vector3)GetColumn(0)).normalized, y = GetColumn(1), z = GetColumn(2);
                y = (y - Vector3.Dot(y, x) * x).normalized;
                z = (z - Vector3.Dot(z, x) * x - Vector3.Dot(z, y) * y).normalized;
                if (x == Vector3.zero || y == Vector3.zero || z == Vector3.zero) return Quaternion.identity;
                if (Det3 < 0) x = -x;
                return Quaternion.FromBasis(x, y, z);
            }
        }
        public static Matrix4x4 Frustum(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            var m = default(Matrix4x4);
            m.m00 = 2 * zNear / (right - left); m.m02 = (right + left) / (right - left);
            m.m11 = 2 * zNear / (top - bottom); m.m12 = (top + bottom) / (top - bottom);
            m.m22 = -(zFar + zNear) / (zFar - zNear); m.m23 = -2 * zFar * zNear / (zFar - zNear);
            m.m32 = -1;
            return m;
        }
        /// <summary>
        /// Exact comparison of all 16 floats, as Unity's Equals does; this stub defines no ==
        /// operator, while Unity's == compares columns with a tolerance.
        /// </summary>
        public bool Equals(Matrix4x4 o) { for (int i = 0; i < 16; i++) if (!this[i].Equals(o[i])) return false; return true; }
        public override bool Equals(object o) => o is Matrix4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));
    }
}
