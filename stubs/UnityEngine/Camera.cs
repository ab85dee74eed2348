// Stand-in for the Unity engine (UnityEngine): Camera (settings stored; nothing is drawn).
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        Matrix4x4? projection;
        public int cullingMask = -1;
        public float depth, nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f, aspect = 16f / 9f;
        public bool orthographic, useOcclusionCulling = true, allowHDR = true, allowMSAA = true;
        public RenderTexture targetTexture;

        // Perspective from fieldOfView, aspect and the clip planes until one is assigned.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projection.HasValue) return projection.Value;
                float f = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360), n = nearClipPlane, r = farClipPlane;
                var m = default(Matrix4x4);
                m.m00 = f / aspect; m.m11 = f; m.m22 = -(r + n) / (r - n); m.m23 = -2 * r * n / (r - n); m.m32 = -1;
                return m;
            }
            set => projection = value;
        }

        // Viewport x, y in 0..1 across the view (from projectionMatrix); z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var c = projectionMatrix * new Vector4(v.x, v.y, -v.z, 1);
            return new Vector3((c.x / c.w + 1) / 2, (c.y / c.w + 1) / 2, v.z);
        }

        internal static Camera[] Active() => FindObjectsOfType<Camera>().Where(c => c.enabled).OrderBy(c => c.depth).ToArray();
    }
}
