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
        public Transform transform => collider ? collider.transform : null;
    }

    public class PhysicMaterial : Object { }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public Vector3 velocity;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicMaterial sharedMaterial;
        public Collider() { Physics.Add(this); }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds { get { var s = Shape(); return new Bounds((s.min + s.max) * .5f, s.max - s.min); } }
        internal Physics.Shape Shape() { var t = transform; return Shape(t.position, t.rotation); }
        // World shape of this collider if its transform stood at (p, q).
        internal virtual Physics.Shape Shape(Vector3 p, Quaternion q) => Physics.Shape.Box(p, q, Vector3.zero);
        internal Vector3 Scale => transform.lossyScale;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = new Vector3(1, 1, 1);
        internal override Physics.Shape Shape(Vector3 p, Quaternion q)
        {
            Vector3 s = Scale;
            return Physics.Shape.Box(p + q * Vector3.Scale(center, s), q, Physics.Abs(Vector3.Scale(size, s)) * .5f);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        internal override Physics.Shape Shape(Vector3 p, Quaternion q)
        {
            Vector3 s = Physics.Abs(Scale), c = p + q * Vector3.Scale(center, Scale);
            return Physics.Shape.Capsule(c, c, radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2;
        public int direction = 1;
        internal override Physics.Shape Shape(Vector3 p, Quaternion q)
        {
            Vector3 s = Physics.Abs(Scale), c = p + q * Vector3.Scale(center, Scale);
            int d = Mathf.Clamp(direction, 0, 2);
            float along = s[d], across = Mathf.Max(s[(d + 1) % 3], s[(d + 2) % 3]);
            float r = radius * across, half = Mathf.Max(height * .5f * along, r);
            Vector3 axis = q * Physics.Unit(d) * (half - r);
            return Physics.Shape.Capsule(c - axis, c + axis, r);
        }
    }
}
