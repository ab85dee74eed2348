// Stand-in for the Unity engine (UnityEngine): colliders, rigidbody and physics value types.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class PhysicMaterial : Object { }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicMaterial sharedMaterial;
        public Collider() { Physics.Add(this); }
        protected internal override Object Duplicate() { var c = (Collider)base.Duplicate(); Physics.Add(c); return c; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds { get { var s = Shape(); return new Bounds((s.min + s.max) * .5f, s.max - s.min); } }
        internal Physics.Shape Shape() => Shape(transform.localToWorldMatrix);
        // World shape of this collider under the local-to-world matrix m.
        internal virtual Physics.Shape Shape(Matrix4x4 m) => Physics.Shape.Box(m, Vector3.zero, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = new Vector3(1, 1, 1);
        internal override Physics.Shape Shape(Matrix4x4 m) => Physics.Shape.Box(m, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        internal override Physics.Shape Shape(Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(center), s = Physics.Scale(m);
            return Physics.Shape.Capsule(c, c, radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2;
        public int direction = 1;
        internal override Physics.Shape Shape(Matrix4x4 m)
        {
            int d = Mathf.Clamp(direction, 0, 2);
            Vector3 c = m.MultiplyPoint3x4(center), s = Physics.Scale(m), axis = m.MultiplyVector(Physics.Unit(d)).normalized;
            float r = radius * Mathf.Max(s[(d + 1) % 3], s[(d + 2) % 3]), half = Mathf.Max(height * .5f * s[d], r);
            return Physics.Shape.Capsule(c - axis * (half - r), c + axis * (half - r), r);
        }
    }
}
