// Stand-in for the Unity engine (UnityEngine): GameObject.CreatePrimitive with unit meshes and matching colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var v = new List<Vector3>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2) - .5f));
                    t.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
                    g.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    float s = type == PrimitiveType.Plane ? 5 : .5f;
                    for (int i = 0; i < 4; i++) { float a = (i & 1) * 2 - 1, b = (i >> 1) * 2 - 1; v.Add(type == PrimitiveType.Plane ? new Vector3(a * s, 0, b * s) : new Vector3(a * s, b * s, 0)); }
                    t.AddRange(new[] { 0, 2, 1, 1, 2, 3 });
                    g.AddComponent<BoxCollider>().size = type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : new Vector3(1, 1, 0);
                    break;
                default:
                    // Revolved profile (radius, height) around Y.
                    var p = new List<Vector2>();
                    if (type == PrimitiveType.Cylinder) p.AddRange(new[] { new Vector2(0, -1), new Vector2(.5f, -1), new Vector2(.5f, 1), new Vector2(0, 1) });
                    else for (int i = 0; i <= 8; i++)
                        {
                            float a = i * Mathf.PI / 8, r = .5f * Mathf.Sin(a), y = -.5f * Mathf.Cos(a);
                            if (type == PrimitiveType.Capsule) { if (i == 4) { p.Add(new Vector2(r, -.5f)); y = .5f; } else y += i < 4 ? -.5f : .5f; }
                            p.Add(new Vector2(r, y));
                        }
                    const int n = 16;
                    foreach (var q in p)
                        for (int j = 0; j < n; j++) { float a = j * 2 * Mathf.PI / n; v.Add(new Vector3(q.x * Mathf.Cos(a), q.y, q.x * Mathf.Sin(a))); }
                    for (int i = 0; i + 1 < p.Count; i++)
                        for (int j = 0; j < n; j++)
                        {
                            int a = i * n + j, b = i * n + (j + 1) % n;
                            t.AddRange(new[] { a, a + n, b, b, a + n, b + n });
                        }
                    if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>(); else g.AddComponent<CapsuleCollider>();
                    break;
            }
            var mesh = new Mesh { name = type.ToString(), vertices = v.ToArray(), triangles = t.ToArray() };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            return g;
        }
    }
}
