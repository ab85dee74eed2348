/*
 * Draws flat vector art into palette-coloured meshes, checks where the gym can stand in the level,
 * formats the perk stat rows shown on its screens, and releases the gym's Unity objects. ScreenArt
 * collects convex polygons, tints each one by pointing its UVs at an entry of the phosphors
 * palette, and Bake turns them into a Mesh. FindPlacement accepts DefaultPosition outright, but a
 * custom spot must pass ground raycasts and a box overlap test. BayStats holds one list of StatRow
 * per training bay, and each row turns a rank into text through the GymBonus helpers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CompanyGym;

internal sealed partial class GymWorld : System.IDisposable
    {
        private static readonly Color[] Ink =
        {
            new Color(.94f, .39f, .12f), new Color(.61f, .7f, .19f),
            new Color(.15f, .61f, .62f), new Color(.62f, .36f, .67f)
        };
        /// <summary>
        /// Entries come in pairs that differ only in the sign of x.
        /// </summary>
        static readonly Vector2[] CameraAngles =
        {
            new Vector2(1.65f, 2.65f), new Vector2(-1.65f, 2.65f), new Vector2(.65f, 3.15f),
            new Vector2(-.65f, 3.15f), new Vector2(2.3f, 1.8f), new Vector2(-2.3f, 1.8f)
        };
        /// <summary>
        /// Screen palette indexed by Pixel. Polygon turns an index into a texture u coordinate by
        /// dividing by this array's length, so adding a colour shifts every u and needs a matching
        /// Pixel entry.
        /// </summary>
        private static readonly Color32[] phosphors =
        {
            new Color32(12, 22, 32, 255), new Color32(21, 36, 50, 255), new Color32(30, 49, 65, 255),
            new Color32(55, 77, 91, 255), new Color32(169, 193, 201, 255), new Color32(236, 246, 240, 255),
            new Color32(255, 155, 92, 255), new Color32(199, 228, 104, 255), new Color32(94, 225, 211, 255),
            new Color32(210, 166, 255, 255), new Color32(78, 46, 43, 255), new Color32(52, 66, 41, 255),
            new Color32(28, 67, 72, 255), new Color32(64, 50, 80, 255)
        };
        enum Pixel
        {
            /// <summary>
            /// Values 0 to 13 follow phosphors in order. Rose and Gold reuse Orange, and Coral
            /// reuses Rust, so they draw identical colours.
            /// </summary>
            Night, Panel, Tile, Rule, Mist, Chalk, Orange, Lime, Aqua, Violet,
            Rust, Olive, Teal, Plum, Rose = Orange, Coral = Rust, Gold = Orange
        }
        sealed class ScreenArt
        {
            /// <summary>
            /// Geometry accumulates across calls and is never cleared, so each Bake includes every
            /// shape added so far. Coordinates are 2D in the mesh's local x/y plane.
            /// </summary>
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> triangles = new List<int>();
            float depth;

            void Polygon(Pixel ink, params Vector2[] points)
            {
                // Points must describe a convex shape in order, because the triangles fan out from
                // the first point: n points give n - 2 triangles.
                int first = vertices.Count;
                // Samples the centre of the ink's slot among phosphors.Length equal slots: Lime
                // (7) gives 7.5 / 14 ≈ 0.536, while v stays at 0.5.
                var u = (int)ink + .5f;
                u /= phosphors.Length;
                // Each polygon sits 0.000006 lower in z than the previous one, so overlapping
                // shapes never share exactly the same depth.
                depth -= 0.000006f;
                foreach (var point in points)
                {
                    vertices.Add(new Vector3(point.x, point.y, depth));
                    uv.Add(new Vector2(u, .5f));
                }
                for (var i = 1; i < points.Length - 1; i++)
                {
                    triangles.Add(first);
                    triangles.Add(first + i);
                    triangles.Add(first + i + 1);
                }
            }
            internal void Rect(float x, float y, float w, float h, Pixel ink, float cut = 0)
            {
                // Box centred on (x, y). Cut chamfers the top-right corner by that amount along
                // both edges: w 2, h 1, cut .2 trims it to the points (0.8, 0.5) and (1, 0.3).
                // With cut 0 those two points coincide and one triangle is degenerate.
                var left = x - w / 2;
                var right = x + w / 2;
                var low = y - h / 2;
                var high = y + h / 2;
                Polygon(ink,
                    new Vector2(left, low), new Vector2(left, high), new Vector2(right - cut, high),
                    new Vector2(right, high - cut), new Vector2(right, low));
            }
            internal void Line(float ax, float ay, float bx, float by, float width, Pixel ink)
            {
                var first = new Vector2(ax, ay);
                var last = new Vector2(bx, by);
                // Perpendicular to the segment and half the width long. A zero-length segment
                // normalizes to zero and yields a zero-width quad.
                var normal = new Vector2(ay - by, bx - ax).normalized * (width / 2);
                Polygon(ink, first - normal, first + normal, last + normal, last - normal);
            }
            internal void Arc(float x, float y, float radius, float start, float end,
                              float weight, Pixel ink, int steps)
            {
                // Angles are in degrees and run from start to end in steps equal chords, each
                // drawn as a separate Line of width weight, from steps + 1 computed points.
                var center = new Vector2(x, y);
                var previous = default(Vector2);
                for (var i = 0; i <= steps; i++)
                {
                    var angle = Mathf.Lerp(start, end, i / (float)steps) * Mathf.Deg2Rad;
                    var point = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                    if (i > 0) Line(previous.x, previous.y, point.x, point.y, weight, ink);
                    previous = point;
                }
            }
            internal void Icon(int bay, float x, float y, float size, Pixel ink)
            {
                // Stroke coordinates are in units of size relative to (x, y), and stroke widths
                // scale with size too. Bays 0, 1 and 2 have their own drawings; any other bay
                // value gets the last one.
                void Stroke(float a, float b, float c, float d, float w = .13f)
                { Line(x + a * size, y + b * size, x + c * size, y + d * size, w * size, ink); }
                if (bay == 0)
                {
                    // A long diagonal bar with two mirrored pairs of short, thick cross strokes
                    // near each end.
                    Stroke(-.92f, -.42f, .92f, .42f, .14f);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        var plateX = side * .53f;
                        var plateY = side * .24f;
                        Stroke(plateX - .19f, plateY + .43f, plateX + .19f, plateY - .43f, .26f);
                        plateX = side * .79f;
                        plateY = side * .36f;
                        Stroke(plateX - .12f, plateY + .29f, plateX + .12f, plateY - .29f, .17f);
                    }
                    return;
                }
                if (bay == 1)
                {
                    // Two chevrons side by side, then two short horizontal strokes to their left.
                    foreach (var face in new[] { -.42f, .16f })
                    {
                        Stroke(face - .27f, .57f, face + .26f, 0, .23f);
                        Stroke(face + .26f, 0, face - .27f, -.57f, .23f);
                    }
                    Stroke(-.94f, .1f, -.51f, .1f, .13f);
                    Stroke(-1f, -.18f, -.66f, -.18f, .13f);
                    return;
                }
                if (bay == 2)
                {
                    // One connected zigzag polyline running from left to right.
                    Stroke(-.97f, 0, -.5f, 0, .13f);
                    Stroke(-.5f, 0, -.25f, .64f, .13f);
                    Stroke(-.25f, .64f, .04f, -.67f, .13f);
                    Stroke(.04f, -.67f, .34f, .31f, .13f);
                    Stroke(.34f, .31f, .51f, 0, .13f);
                    Stroke(.51f, 0, .93f, 0, .13f);
                    return;
                }
                Stroke(-.53f, -.3f, .1f, .57f, .18f);
                Stroke(-.18f, -.55f, .43f, .3f, .18f);
                Arc(x + .27f * size, y + .44f * size, .22f * size, -37, 144, .18f * size, ink, 9);
                Arc(x - .35f * size, y - .42f * size, .22f * size, 143, 325, .18f * size, ink, 9);
                Stroke(-.26f, -.04f, .02f, -.23f, .18f);
                Stroke(-.53f, -.53f, -.77f, -.83f, .13f);
            }
            internal Mesh Bake(string name)
            {
                // UploadMeshData(true) marks the mesh as no longer readable, so its data cannot be
                // read or edited from script afterwards. The returned Mesh is a new Unity object
                // that must be destroyed by its owner.
                var mesh = new Mesh();
                mesh.name = name;
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                mesh.UploadMeshData(true);
                return mesh;
            }
        }
        internal static bool FindPlacement(float customX, float customZ, float yaw, out Vector3 position, out float facing)
        {
            // When both custom coordinates are 0, the default position is returned as valid
            // without any physics checks. Otherwise false rejects the spot, though position and
            // facing are still written.
            facing = yaw;
            position = DefaultPosition;
            if (customX == 0 && customZ == 0) return true;
            position = new Vector3(customX, DefaultPosition.y, customZ);
            var layers = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain", "MiscLevelGeometry");
            // The centre needs ground within 10 m above or below the default height, with a
            // surface normal whose y exceeds 0.85 (a slope under about 32 degrees).
            if (!Physics.Raycast(position + Vector3.up * 10, Vector3.down, out var start, 20, layers,
                                 QueryTriggerInteraction.Ignore) || start.normal.y <= .85f) return false;
            position.y = start.point.y + .04f;
            var rotation = Quaternion.Euler(0, yaw, 0);
            // Samples a 3 by 3 grid across the footprint, inset 0.1 m from each edge and turned by
            // yaw. Each ray starts 1 m above the floor, and every sample must hit flat ground
            // within 12 cm of the centre hit.
            foreach (var x in new[] { -Width / 2 + .1f, 0, Width / 2 - .1f })
                foreach (var z in new[] { -GymWorld.Depth / 2 + .1f, 0, GymWorld.Depth / 2 - .1f })
                {
                    if (!Physics.Raycast(position + rotation * new Vector3(x, 1, z), Vector3.down, out var hit,
                                         2, layers, QueryTriggerInteraction.Ignore)
                        || hit.normal.y < .85f || Mathf.Abs(hit.point.y - start.point.y) > .12f) return false;
                }
            // Layer 2 is Unity's Ignore Raycast layer and is not in layers, so the probe never
            // finds itself. It is parked far above the level, and only its shape is used through
            // ComputePenetration.
            var box = new GameObject("CompanyGym placement probe") { layer = 2 };
            box.transform.position = Vector3.up * 1000;
            var probe = box.AddComponent<BoxCollider>();
            probe.isTrigger = true;
            probe.size = new Vector3(Width, 3.3f, Depth);
            // Lets the physics scene see the new collider before ComputePenetration uses it.
            Physics.SyncTransforms();
            try
            {
                // The probe is 3.3 m tall and centred 1.75 m up, so its bottom sits 0.1 m above
                // the floor, 0.14 m above the centre hit. That clears the up to 12 cm of ground
                // variation the grid allows.
                var probeCenter = position + Vector3.up * 1.75f;
                // Any collider that overlaps the box and penetrates it by more than 5 mm rejects
                // the spot; touching contacts are tolerated.
                foreach (var other in Physics.OverlapBox(probeCenter, probe.size / 2, rotation, layers,
                                                         QueryTriggerInteraction.Ignore))
                    if (Physics.ComputePenetration(probe, probeCenter, rotation, other,
                                                   other.transform.position, other.transform.rotation,
                                                   out _, out var depth) && depth > .005f) return false;
                return true;
            }
            finally
            {
                // Deactivated right away because Object.Destroy only takes effect later in the
                // frame; the finally block removes the probe on every return path.
                box.SetActive(false);
                Object.Destroy(box);
            }
        }
        /// <summary>
        /// Indexed by bay. The fourth list has a fifth Rope row, which InPosterTable leaves out of
        /// the poster table.
        /// </summary>
        static readonly StatRow[][] BayStats =
        {
            new[] { new StatRow("Load penalty", "Wpływ ciężaru", -GymBonus.WeightRelief), new StatRow("Shovel damage", "Obrażenia łopaty", 0, StatUnit.Melee),
                    new StatRow("Walk speed", "Tempo chodu", -GymBonus.WalkPenalty, penalty: true), new StatRow("Scrap throw range", "Zasięg rzutu złomem", 0, StatUnit.ThrowRange) },
            new[] { new StatRow("Sprint speed", "Tempo sprintu", GymBonus.Sprint), new StatRow("Uphill sprint penalty", "Kara na podbiegu", -GymBonus.SlopeRelief),
                    new StatRow("Sprint cost", "Koszt sprintu", GymBonus.SprintExpense, penalty: true), new StatRow("Defensive slide", "Wślizg obronny", 0, StatUnit.Slide) },
            new[] { new StatRow("Sprint stamina cost", "Koszt sprintu", -GymBonus.StaminaSaving), new StatRow("Underwater time", "Czas pod wodą", 0, StatUnit.Dive),
                    new StatRow("Time to 90% sprint", "Rozbieg do 90%", 0, StatUnit.Acceleration, true), new StatRow("Recovery march", "Równy marsz", 0, StatUnit.March) },
            new[] { new StatRow("Jump height", "Wysokość skoku", GymBonus.JumpHeight), new StatRow("Footstep noise", "Hałas kroków", -GymBonus.QuietSteps),
                    new StatRow("Load slowdown", "Spowolnienie od ciężaru", GymBonus.LoadPenalty, penalty: true), new StatRow("Reach above shoulders", "Zasięg ponad barki", 0, StatUnit.Climb),
                    new StatRow("Crew rope", "Lina dla ekipy", 0, StatUnit.Rope) }
        };
        private static readonly Color ScreenAccent = new Color(.6f, .93f, .81f);
        /// <summary>
        /// Used by FindPlacement when no custom coordinates are given; its y is also the height the
        /// centre raycast is measured from.
        /// </summary>
        internal static readonly Vector3 DefaultPosition = new Vector3(15.5f, -2.645f, -46.76f);
        sealed class StatRow
        {
            readonly string en, pl;
            readonly int percent;
            readonly StatUnit unit;
            internal readonly bool Penalty;
            internal bool InPosterTable => unit != StatUnit.Rope;
            internal StatRow(string en, string pl, int percent = 0,
                             StatUnit unit = StatUnit.Percent, bool penalty = false)
            { this.en = en; this.pl = pl; this.percent = percent; this.unit = unit; Penalty = penalty; }
            internal string Name(bool polish) { return polish ? pl : en; }
            internal string Value(int rank, bool polish)
            {
                // Polish text uses pl-PL formatting, so decimals print with a comma: a slide at
                // rank 2 shows 1,6 s instead of 1.6 s. Special units return early with their own
                // figures, while Percent and Melee fall through to a signed percentage.
                var culture = polish ? System.Globalization.CultureInfo.GetCultureInfo("pl-PL") :
                              System.Globalization.CultureInfo.InvariantCulture;
                if (unit == StatUnit.ThrowRange) return "≈" + GymBonus.ThrowRange(rank) + " m";
                if (unit == StatUnit.Slide) return GymBonus.SlideSeconds(rank).ToString("0.#", culture) + " s";
                if (unit == StatUnit.March) return GymBonus.MarchSeconds(rank) + " s";
                if (unit == StatUnit.Rope) return polish ? "Tak" : "Yes";
                if (unit == StatUnit.Climb) return "+" + GymBonus.LedgeReach(rank).ToString("0.##", culture) + " m";
                // A base of 12 s, doubled at full rank: rank 1 gives 16 s and rank 3 gives 24 s.
                if (unit == StatUnit.Dive) return (12f * (1 + GymBonus.Part(rank, GymBonus.UnderwaterTime))).ToString("0.#", culture) + " s";
                if (unit == StatUnit.Acceleration) return "+" + GymBonus.AccelerationDelay(rank).ToString("0.#", culture) + " s";
                // Percent rows scale by rank: Sprint 21 shows +7% at rank 1 and +21% at rank 3,
                // and Load penalty -100 shows -33.3% at rank 1.
                var part = GymBonus.Part(rank, percent);
                if (unit == StatUnit.Melee)
                {
                    var remainder = 0;
                    // Melee ignores percent. It asks GymRewards.Damage for a base of 3 with a zero
                    // remainder and reports the change relative to 3.
                    part = GymRewards.Damage(3, rank, ref remainder) / 3f - 1;
                }
                var value = part * 100;
                // Gains get a + sign, losses a - sign, and no change prints a plain 0.
                return value.ToString("+0.#;-0.#;0", culture) + "%";
            }
        }
        enum StatUnit
        {
            Percent, ThrowRange, Melee, Slide, March, Climb, Dive, Acceleration, Rope
        }
        struct SurfaceVertex
        {
            internal Vector3 Point, Normal;
            internal Vector3 Deck;
            internal Vector4 Tangent;
            internal Vector2 UV, UV2;
            internal Color Tint;
            internal static SurfaceVertex Between(SurfaceVertex a, SurfaceVertex b, float t)
            {
                // Every attribute is lerped at t, but only the normal is re-normalized; the
                // tangent, including its w, is blended as is.
                return new SurfaceVertex {
                    Point = Vector3.Lerp(a.Point, b.Point, t),
                    Normal = Vector3.Lerp(a.Normal, b.Normal, t).normalized,
                    Deck = Vector3.Lerp(a.Deck, b.Deck, t),
                    Tangent = Vector4.Lerp(a.Tangent, b.Tangent, t),
                    UV = Vector2.Lerp(a.UV, b.UV, t), UV2 = Vector2.Lerp(a.UV2, b.UV2, t),
                    Tint = Color.Lerp(a.Tint, b.Tint, t) };
            }
        }
        public void Dispose()
        {
            // Unity objects are tested with their overloaded truth check, so already destroyed or
            // missing ones are skipped. Root is deactivated before Destroy because destruction is
            // deferred to later in the frame.
            ClearMirror();
            ClearShower();
            Music?.Dispose();
            effort.Dispose();
            RestoreQuay();
            foreach (var mesh in screenMeshes) if (mesh) Object.Destroy(mesh);
            if (displayPalette) Object.Destroy(displayPalette);
            if (posterAtlas) Object.Destroy(posterAtlas);
            if (Root) { Root.SetActive(false); Object.Destroy(Root); }
            foreach (var material in materials) if (material) Object.Destroy(material);
        }
    }
