// The host's world: the ship, the company quay, moon floors and the players' placeholder rig (plain boxes, no art).
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    public partial class Host
    {
        public const string CompanyScene = "CompanyBuilding";
        // The quay's top: the gym's default spot (15.5, -2.645, -46.76) stands on it, as a custom spot's floor + 0.04.
        public const float Top = -2.685f;
        public static readonly Vector3 ShipAt = new Vector3(-5, Top, -46.76f), Spawn = ShipAt + new Vector3(3, 0, 0);
        SelectableLevel landing;

        static GameObject Box(string name, Transform parent, Vector3 at, Vector3 size, string layer)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.layer = LayerMask.NameToLayer(layer);
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            return go;
        }

        // Fills the level's scene when it loads, before the plug-in's own sceneLoaded handler runs.
        void Build(Scene scene, LoadSceneMode mode)
        {
            if (landing == null || scene.name != landing.sceneName) return;
            var was = SceneManager.GetActiveScene();
            SceneManager.SetActiveScene(scene);
            if (scene.name != CompanyScene) Box("Ground", null, new Vector3(0, Top - .5f, ShipAt.z), new Vector3(200, 1, 200), "Colliders");
            else
            {
                // A plain quay around the default spot, x -30..50 and z -100..0; east of x = 50 a dock 0.6 m lower;
                // a shipping container at z -85. Level, free spots: e.g. (15.5, -20); refused: (15.5, -85), (50, -20).
                Box("Quay", null, new Vector3(10, Top - .5f, -50), new Vector3(80, 1, 100), "Colliders");
                Box("Lower dock", null, new Vector3(65, Top - 1.1f, -50), new Vector3(30, 1, 100), "Colliders");
                Box("Shipping container", null, new Vector3(15.5f, Top + 1.295f, -85), new Vector3(2.44f, 2.59f, 12.2f), "Room");
                Playground();
            }
            Course();
            SceneManager.SetActiveScene(was);
        }

        // Bones named as the plug-in looks them up, placed for a 2.3 m tall suit facing +z (left is -x), feet at the root.
        static readonly List<(string name, string parent, Vector3 at, float width)> Bones = new List<(string, string, Vector3, float)>();

        static Host()
        {
            void Add(string name, string parent, float x, float y, float z, float w = 0) => Bones.Add((name, parent, new Vector3(x, y, z), w));
            Add("spine", null, 0, 1.15f, 0, .17f); Add("spine.001", "spine", 0, 1.4f, 0, .19f); Add("spine.002", "spine.001", 0, 1.62f, 0, .2f);
            Add("spine.003", "spine.002", 0, 1.82f, 0, .09f); Add("spine.004", "spine.003", 0, 2, 0, .13f);
            foreach (var (s, x) in new[] { ("L", -1f), ("R", 1f) })
            {
                Add("arm." + s + "_upper", "spine.003", .24f * x, 1.84f, 0, .06f); Add("arm." + s + "_lower", "arm." + s + "_upper", .28f * x, 1.52f, 0, .05f);
                Add("hand." + s, "arm." + s + "_lower", .3f * x, 1.22f, 0, .04f);
                for (int f = 1; f <= 5; f++)
                {
                    float z = f == 1 ? .06f : .05f - .025f * (f - 2);
                    Add("finger" + f + "." + s, "hand." + s, (f == 1 ? .27f : .31f) * x, f == 1 ? 1.15f : 1.12f, z);
                    Add("finger" + f + "." + s + ".001", "finger" + f + "." + s, (f == 1 ? .27f : .31f) * x, f == 1 ? 1.09f : 1.05f, z);
                }
                Add("thigh." + s, "spine", .12f * x, 1.08f, 0, .08f); Add("shin." + s, "thigh." + s, .12f * x, .62f, 0, .06f);
                Add("foot." + s, "shin." + s, .12f * x, .1f, 0, .05f); Add("toe." + s, "foot." + s, .12f * x, .02f, .16f);
            }
        }

        // The model: a readable mesh of one box per bone (from the bone to its first child, or upward for the head),
        // each vertex fully on its bone, with bind poses taken where the rig stands now.
        static void Rig(SkinnedMeshRenderer model, Transform body)
        {
            var root = new GameObject("metarig").transform;
            root.SetParent(body, false);
            var bones = new Dictionary<string, Transform>();
            var list = new Transform[Bones.Count];
            for (int i = 0; i < list.Length; i++)
            {
                var (name, parent, at, _) = Bones[i];
                var t = list[i] = bones[name] = new GameObject(name).transform;
                t.SetParent(parent == null ? root : bones[parent], false);
                t.position = body.TransformPoint(at);
            }
            var vertices = new List<Vector3>(); var triangles = new List<int>(); var weights = new List<BoneWeight>();
            var toModel = model.transform.worldToLocalMatrix;
            for (int i = 0; i < list.Length; i++)
            {
                float w = Bones[i].width;
                if (w <= 0) continue;
                int child = Bones.FindIndex(b => b.parent == Bones[i].name);
                Vector3 a = toModel.MultiplyPoint3x4(list[i].position), b = child >= 0 ? toModel.MultiplyPoint3x4(list[child].position) : a + Vector3.up * .3f;
                Vector3 min = Vector3.Min(a, b) - Vector3.one * w, max = Vector3.Max(a, b) + Vector3.one * w;
                int first = vertices.Count;
                for (int c = 0; c < 8; c++)
                {
                    vertices.Add(new Vector3((c & 1) == 0 ? min.x : max.x, (c & 2) == 0 ? min.y : max.y, (c & 4) == 0 ? min.z : max.z));
                    weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1 });
                }
                foreach (int k in new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 })
                    triangles.Add(first + k);
            }
            var binds = new Matrix4x4[list.Length];
            for (int i = 0; i < list.Length; i++) binds[i] = list[i].worldToLocalMatrix * model.transform.localToWorldMatrix;
            var mesh = new Mesh { name = "Placeholder suit", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = binds;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            model.sharedMesh = mesh;
            model.bones = list;
            model.rootBone = bones["spine"];
        }
    }
}
