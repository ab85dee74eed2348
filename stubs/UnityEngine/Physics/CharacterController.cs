// Stand-in for the Unity engine (UnityEngine): CharacterController, an upright capsule moved with collide-and-slide.
using System.Collections.Generic;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        public float radius = .5f, slopeLimit = 45, stepOffset = .3f;
        public float height { get; set; } = 2;
        public Vector3 center { get; set; }
        public bool isGrounded;
        public CollisionFlags collisionFlags;
        public Vector3 velocity;
        // Clearance kept from other colliders; contacts within 2 * Gap below count as ground.
        const float Gap = .01f;

        internal override Physics.Shape Shape(Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(center), s = Physics.Scale(m);
            float r = radius * Mathf.Max(s.x, s.z), half = Mathf.Max(height * .5f * s.y, r);
            return Physics.Shape.Capsule(c - Vector3.up * (half - r), c + Vector3.up * (half - r), r);
        }

        // Up by the step offset, across with sliding, then down to the wanted height: PhysX's three passes, roughly.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !m_go || !m_go.activeInHierarchy) return CollisionFlags.None;
            var t = transform; Vector3 start = t.position; var s = Shape();
            Vector3 a = s.a - start, b = s.b - start; float r = s.r;
            var obstacles = Physics.Obstacles(this, s, motion, stepOffset + 4 * r + .1f);
            Vector3 p = Physics.Depenetrate(obstacles, start, a, b, r, Gap), q = p;
            float lift = isGrounded && motion.x * motion.x + motion.z * motion.z > 1e-8f ? Mathf.Max(stepOffset, 0) : 0;
            var f = Pass(obstacles, ref q, a, b, r, motion, lift);
            // Climbed onto ground steeper than slopeLimit: try again without stepping.
            if (lift > 0 && q.y > p.y + Mathf.Max(motion.y, 0) + 1e-3f && Physics.Cast(obstacles, q + a, q + a, 0, Vector3.down, r * 4 + lift, out var g) >= 0 && g.y < Mathf.Cos(slopeLimit * Mathf.Deg2Rad))
            { q = p; f = Pass(obstacles, ref q, a, b, r, motion, 0); }
            t.position = q; collisionFlags = f; isGrounded = (f & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0 ? (q - start) / Time.deltaTime : Vector3.zero;
            return f;
        }

        CollisionFlags Pass(List<Physics.Shape> obstacles, ref Vector3 p, Vector3 a, Vector3 b, float r, Vector3 motion, float lift)
        {
            var f = CollisionFlags.None; float target = p.y + motion.y, walkable = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            if (Step(obstacles, ref p, a, b, r, new Vector3(0, Mathf.Max(motion.y, 0) + lift, 0), out _) && motion.y > 0) f |= CollisionFlags.Above;
            Vector3 side = new Vector3(motion.x, 0, motion.z);
            for (int i = 0; i < 4 && side.sqrMagnitude > 1e-10f; i++)
            {
                Vector3 from = p;
                if (!Step(obstacles, ref p, a, b, r, side, out var n)) break;
                bool walk = n.y >= walkable;
                f |= walk ? CollisionFlags.Below : n.y < -.7f ? CollisionFlags.Above : CollisionFlags.Sides;
                // Walls (and too steep slopes) block horizontally only, so they are never climbed by sliding.
                if (!walk) { n.y = 0; float m = n.magnitude; if (m < 1e-4f) break; n /= m; }
                side -= p - from; side -= n * Vector3.Dot(side, n);
            }
            float down = p.y - target, h = Physics.Cast(obstacles, p + a, p + b, r, Vector3.down, Mathf.Max(down, 0) + 2 * Gap, out var g);
            if (h >= 0) { f |= CollisionFlags.Below; if (down > 0) p.y -= Mathf.Clamp(h - Gap / Mathf.Max(g.y, .2f), 0, down); }
            else if (down > 0) p.y -= down;
            return f;
        }

        static bool Step(List<Physics.Shape> obstacles, ref Vector3 p, Vector3 a, Vector3 b, float r, Vector3 delta, out Vector3 n)
        {
            n = Vector3.zero; float L = delta.magnitude;
            if (L < 1e-6f) return false;
            Vector3 d = delta / L; float h = Physics.Cast(obstacles, p + a, p + b, r, d, L, out n);
            if (h < 0) { p += delta; return false; }
            p += d * Mathf.Max(0, h - Gap / Mathf.Max(-Vector3.Dot(d, n), .2f)); return true;
        }
    }
}
