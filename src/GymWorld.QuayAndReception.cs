/*
 * Cuts a walk-through gap in the harbour quay where the barrier line at world x = 16.17 crosses
 * the gym's footprint, and builds the reception desk with its membership monitor and an animated
 * clerk. AdaptQuay hides one container, splits the barrier collider, trims puddles and rails, and
 * records everything in coveredContainer, originalBarrier, originalMeshes and temporaryMeshes so
 * RestoreQuay can undo it. BuildReception fills passButtons and passPrices and then calls
 * BuildClerk. TickReception runs every frame after that, refreshing the pass prices and tips when
 * the pass changes and posing the clerk's head and arms.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;

namespace CompanyGym
{
    internal sealed partial class GymWorld : System.IDisposable
    {
        /// <summary>
        /// Uses activeSelf, so it reads the report object's own flag even if a parent is hidden.
        /// </summary>
        bool ReadingReport => reportView.gameObject.activeSelf;

        /// <summary>
        /// Does nothing off the harbour site. The gap's world z range is worked out first, because
        /// both the barrier split and the rail trimming test against gapLow and gapHigh.
        /// </summary>
        void AdaptQuay(Scene scene)
        {
            if (!IsHarbourSite()) return;

            // The line x = 16.17 is passed through Root at Root's own z and expressed in Root's
            // local space, together with world forward. Along that line the parameter t then
            // equals the world z offset from localOrigin.z.
            Vector3 localOrigin = Root.transform.position;
            Vector3 localX = Root.transform.InverseTransformPoint(new Vector3(16.17f, localOrigin.y, localOrigin.z));
            Vector3 localZ = Root.transform.InverseTransformDirection(Vector3.forward);
            // Clipping starts from an unbounded interval. Each ClipLine call can only narrow it.
            float start = float.NegativeInfinity, end = float.PositiveInfinity;
            // The interval is narrowed against the local x half-width 14.07 and the local z
            // half-depth 8.32. If the line misses that rectangle, nothing on the quay is changed.
            if (!ClipLine(localX.x, localZ.x, 14.07f, ref start, ref end) ||
                !ClipLine(localX.z, localZ.z, 8.32f, ref start, ref end))
                return;
            float gapLow = localOrigin.z + start, gapHigh = localOrigin.z + end;
            Vector3 containerCenter = new Vector3(6.664f, 0.92f, -36.759f);
            // The puddle test later uses the pier slab bounds, grown to also enclose every
            // renderer named "Dock shoulder".
            Bounds shoulder = hall.Find("Pier slab").GetComponent<Renderer>().bounds;
            foreach (MeshRenderer r in hall.GetComponentsInChildren<MeshRenderer>())
                if (r.name == "Dock shoulder") shoulder.Encapsulate(r.bounds);
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (BoxCollider box in root.GetComponentsInChildren<BoxCollider>(false))
                {
                    // Disabled colliders and scene-root objects are skipped. The name checks below
                    // read the parent's name, so a root object could not be tested.
                    if (!box.enabled || !box.transform.parent) continue;
                    Bounds b = box.bounds;
                    // The container is matched by name, parent name, a centre within 0.3 m (0.09
                    // is the squared distance) and a width near 14.51. It is then hidden and kept
                    // for RestoreQuay.
                    if (box.name == "ShippingContainer (3)" && box.transform.parent.name == "ShippingContainers" &&
                        (b.center - containerCenter).sqrMagnitude < .09f && Mathf.Abs(b.size.x - 14.51f) < .3f)
                    { coveredContainer = box.gameObject; coveredContainer.SetActive(false); continue; }
                    // The barrier must lie on x = 16.17 and reach past both ends of the gap. Two
                    // new colliders replace it on either side, and the original is only disabled
                    // so it can be re-enabled later.
                    if (box.name == "Cube (4)" && box.transform.parent.name == "Colliders" && Mathf.Abs(b.center.x - 16.17f) < .1f &&
                        b.size.z > 300f && b.min.z < gapLow && b.max.z > gapHigh)
                    { originalBarrier = box; BarrierSegment(box, b.min.z, gapLow); BarrierSegment(box, gapHigh, b.max.z); box.enabled = false; continue; }
                }

                foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(false))
                {
                    // Only enabled puddles with a mesh whose bounds touch the shoulder area are
                    // trimmed.
                    if (filter.transform.parent && filter.transform.parent.name == "Puddles" && filter.name.StartsWith("Puddle", StringComparison.Ordinal))
                    {
                        MeshRenderer r = filter.GetComponent<MeshRenderer>();
                        if (r && r.enabled && filter.sharedMesh && r.bounds.Intersects(shoulder)) TrimWetSurface(filter);
                    }
                    else if (filter.name.StartsWith("LongSteelCatwalkChunk_LOD", StringComparison.Ordinal))
                    {
                        MeshRenderer rail = filter.GetComponent<MeshRenderer>();
                        if (!rail || !filter.sharedMesh) continue;
                        Bounds b = rail.bounds;
                        // Only thin rails, at most 0.5 m across on x, centred within 0.2 m of x =
                        // 16.19 and overlapping the gap in z are trimmed.
                        if (Mathf.Abs(b.center.x - 16.19f) <= .2f && b.size.x <= .5f && b.max.z > gapLow && b.min.z < gapHigh)
                            TrimRail(filter, b, gapLow, gapHigh);
                    }
                }
            }
        }

        /// <summary>
        /// Slab clipping for one axis. Returns false once the interval is empty.
        /// </summary>
        static bool ClipLine(float origin, float direction, float half, ref float start, ref float end)
        {
            // A line parallel to the slab is either wholly inside it or wholly outside, so start
            // and end are left unchanged.
            if (Mathf.Abs(direction) < .00001f) return Mathf.Abs(origin) <= half;
            // Example: origin 3, direction 1, half 14.07 gives a = -17.07 and b = 11.07, so start
            // rises to at least -17.07 and end falls to at most 11.07. A negative direction swaps
            // a and b, which is why Min and Max are used.
            float a = (-half - origin) / direction, b = (half - origin) / direction;
            start = Mathf.Max(start, Mathf.Min(a, b));
            end = Mathf.Min(end, Mathf.Max(a, b));
            return start < end;
        }

        /// <summary>
        /// Adds a collider covering world z from..to. It copies the original's centre x and y, its
        /// size on x and y, its layer and its physics material.
        /// </summary>
        void BarrierSegment(BoxCollider original, float from, float to)
        {
            Transform part = Group(hall, "Original quay guard", Vector3.zero);
            Bounds b = original.bounds;
            part.SetPositionAndRotation(new Vector3(b.center.x, b.center.y, (from + to) * .5f), Quaternion.identity);
            part.gameObject.layer = original.gameObject.layer;
            BoxCollider c = part.gameObject.AddComponent<BoxCollider>();
            c.size = new Vector3(b.size.x, b.size.y, to - from);
            c.sharedMaterial = original.sharedMaterial;
        }

        /// <summary>
        /// The original mesh is saved before any change, so RestoreQuay can put it back.
        /// </summary>
        void TrimRail(MeshFilter filter, Bounds bounds, float low, float high)
        {
            Mesh original = filter.sharedMesh;
            originalMeshes[filter] = original;
            bool left = bounds.min.z < low, right = bounds.max.z > high;
            // A rail lying entirely inside the gap is hidden by clearing its mesh.
            if (!left && !right)
            {
                filter.sharedMesh = null;
                return;
            }
            // The existing filter keeps the piece below low when the rail sticks out on that side.
            // Otherwise it keeps the piece above high.
            filter.sharedMesh = RailEnd(filter, original, left ? low : high, left);
            // A rail spanning the whole gap needs a second object for the piece above high. It
            // copies the world pose, scale and materials.
            if (left && right)
            {
                Transform copy = Group(hall, "Retained quay rail", Vector3.zero);
                copy.SetPositionAndRotation(filter.transform.position, filter.transform.rotation);
                copy.localScale = filter.transform.lossyScale;
                MeshFilter secondFilter = copy.gameObject.AddComponent<MeshFilter>();
                secondFilter.sharedMesh = RailEnd(filter, original, high, false);
                MeshRenderer secondRenderer = copy.gameObject.AddComponent<MeshRenderer>();
                secondRenderer.sharedMaterials = filter.GetComponent<MeshRenderer>().sharedMaterials;
            }
        }

        /// <summary>
        /// Works on a copy from GymMeshReadback. The copy is tracked in temporaryMeshes so
        /// RestoreQuay destroys it.
        /// </summary>
        Mesh RailEnd(MeshFilter filter, Mesh original, float boundary, bool left)
        {
            Mesh mesh = GymMeshReadback.Read(original, null, null, null);
            temporaryMeshes.Add(mesh);
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 world = filter.transform.TransformPoint(vertices[i]);
                // Vertices are clamped in world z. With left true, boundary 10 and a vertex at z
                // 12, the vertex moves to z 10 and keeps its x and y, flattening the rail end onto
                // the gap edge.
                if (left ? world.z > boundary : world.z < boundary)
                {
                    world.z = boundary;
                    vertices[i] = filter.transform.InverseTransformPoint(world);
                }
            }
            mesh.vertices = vertices;
            // Bounds must be recalculated after the vertices move, or culling would use the old
            // extent.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Each step checks its object first, so this also works when AdaptQuay stopped early or
        /// objects were already destroyed.
        /// </summary>
        void RestoreQuay()
        {
            if (coveredContainer) coveredContainer.SetActive(true);
            if (originalBarrier) originalBarrier.enabled = true;
            foreach (KeyValuePair<MeshFilter, Mesh> saved in originalMeshes) if (saved.Key) saved.Key.sharedMesh = saved.Value;
            foreach (Mesh mesh in temporaryMeshes) if (mesh) UnityEngine.Object.Destroy(mesh);
        }

        /// <summary>
        /// tier is 1-based, so 1 to 3 maps to passButtons[0] to [2].
        /// </summary>
        internal Vector3 PassButton(int tier) { return passButtons[tier - 1].transform.position; }

        /// <summary>
        /// Creates three buttons and price labels. The prices start empty, and TickReception fills
        /// them once the current pass differs from lastPass.
        /// </summary>
        void BuildReception()
        {
            desk = Fixture("Gym reception", 1.43f, -6.15f, -90);
            Box(desk, "Counter toe kick", new Vector3(0, .09f, 0), new Vector3(1.5f, .18f, .54f), dark, true);
            Box(desk, "Reception counter", new Vector3(0, .54f, 0), new Vector3(1.6f, .88f, .58f), shell, true);
            Box(desk, "Steel worktop", new Vector3(0, 1.005f, 0), new Vector3(1.73f, .085f, .7f), steel, true);
            Transform inset = Box(desk, "Desk inset", new Vector3(0, .57f, .307f), new Vector3(1.44f, .55f, .032f), dark, false);
            Text(inset, plugin.T("WYBIERZ SYLWETKĘ", "CHOOSE YOUR BUILD"), new Vector3(0, .155f, .021f), .077f, Color.white, true, 1.34f);
            Text(inset, plugin.T("3 serie na jednej maszynie = umiejętność\nKolejny poziom: inna maszyna w tej strefie", "3 sets on one machine unlock your ability\nNext level: a different machine in the same bay"), new Vector3(0, -.045f, .022f), .17f, Color.white, true, 1.34f);
            Box(desk, "Counter trim", new Vector3(0, .919f, .307f), new Vector3(1.58f, .031f, .034f), yellow, false);
            Box(desk, "Monitor base", new Vector3(.29f, 1.075f, .09f), new Vector3(.42f, .055f, .25f), dark, false);
            Box(desk, "Monitor neck", new Vector3(.29f, 1.23f, .045f), new Vector3(.085f, .3f, .075f), steel, false);
            Transform monitor = Group(desk, "Membership monitor", new Vector3(.34f, 1.55f, .11f));
            Box(monitor, "LCD enclosure", Vector3.zero, new Vector3(1.05f, .72f, .09f), dark, false);
            Box(monitor, "LCD glass", new Vector3(0, 0, .049f), new Vector3(.99f, .66f, .012f), rubber, false);
            ScreenArt art = new ScreenArt();
            art.Rect(0, 0, .984f, .65f, Pixel.Night);
            art.Rect(0, .247f, .955f, .128f, Pixel.Orange, .052f);
            for (int i = 0; i < 3; i++) art.Line(.30f + i * .039f, .213f, .35f + i * .039f, .284f, .012f, Pixel.Rust);
            DisplayLabel(monitor, "Passes", -.074f, .246f, .72f, .101f, .82f, Pixel.Night, plugin.T("KARNETY", "MEMBERSHIPS"), true);
            // The hover icon is borrowed from the ship lever's trigger. It stays null when there
            // is no lever.
            StartMatchLever machine = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            Sprite hoverIcon = machine && machine.triggerScript ? machine.triggerScript.hoverIcon : null;
            for (int i = 1; i <= 3; i++)
            {
                // The lambda needs its own copy of i, because a for loop variable is shared by
                // every iteration and would read 4 when clicked.
                int selection = i;
                // Rows sit at y = 0.097, -0.064 and -0.225, which is 0.161 apart.
                float y = .097f - (i - 1) * .161f;
                art.Rect(0, y, .95f, .146f, Pixel.Panel, .026f);
                art.Rect(-.387f, y, .145f, .108f, Pixel.Rust, .022f);
                // Tier i draws i bars, each one taller than the last.
                for (int s = 0; s < i; s++) art.Rect(-.43f + s * .035f, y, .022f, .035f + s * .017f, Pixel.Orange);
                art.Rect(.341f, y, .231f, .097f, Pixel.Tile, .02f);
                DisplayLabel(monitor, "Pass " + i, -.044f, y + .032f, .48f, .068f, .59f, Pixel.Chalk, GymRules.PassName(i, plugin.Polish));
                string purchaseName = i == 1 ? plugin.T("Pierwsza maszyna", "First machine") :
                    i == 2 ? plugin.T("Pierwsze dwie", "First two machines") : plugin.T("Wszystkie trzy", "All three machines");
                string accessDetail = purchaseName;
                DisplayLabel(monitor, "Access " + i, -.044f, y - .035f, .48f, .056f, .48f, Pixel.Mist, accessDetail, false);
                passPrices[i - 1] = DisplayLabel(monitor, "Price " + i, .341f, y, .211f, .073f, .59f, Pixel.Orange, "");
                passPrices[i - 1].alignment = TextAlignmentOptions.Midline;
                GameObject hit = Group(monitor, "Purchase pass " + i, new Vector3(0, y, .091f)).gameObject;
                // The layer and tag put the hit box on the game's interactable layer with the
                // InteractTrigger tag.
                hit.layer = LayerMask.NameToLayer("InteractableObject");
                hit.tag = "InteractTrigger";
                BoxCollider trigger = hit.AddComponent<BoxCollider>();
                trigger.isTrigger = true;
                trigger.size = new Vector3(.95f, .153f, .045f);
                InteractTrigger button = passButtons[i - 1] = hit.AddComponent<InteractTrigger>();
                button.hoverIcon = hoverIcon;
                button.twoHandedItemAllowed = true;
                button.interactCooldown = true;
                button.cooldownTime = .4f;
                button.onInteract = new InteractEvent();
                // Only the local player's press selects a pass, so other players' interactions are
                // ignored here.
                button.onInteract.AddListener(p => { if (p == GymPlugin.LocalPlayer) plugin.SelectPass(selection); });
            }
            MountArt(monitor, "Membership display graphics", art, .057f);
            AddLight(new Vector3(.81f, 2.67f, -5.87f), 820f, 4.6f);
            BuildClerk();
        }

        /// <summary>
        /// Copies a bone and all its ancestors into a new hierarchy, memoized in copies. Recursion
        /// stops at an already copied entry, such as the seeded renderer transform, or at a scene
        /// root, which returns null.
        /// </summary>
        static Transform CopyStaffBone(Transform bone, Dictionary<Transform, Transform> copies)
        {
            if (!bone) return null;
            Transform copy;
            if (copies.TryGetValue(bone, out copy)) return copy;
            Transform parent = CopyStaffBone(bone.parent, copies);
            copy = new GameObject(bone.name).transform;
            copy.SetParent(parent, false);
            copy.SetLocalPositionAndRotation(bone.localPosition, bone.localRotation);
            copy.localScale = bone.localScale;
            copies.Add(bone, copy);
            return copy;
        }

        /// <summary>
        /// Builds the clerk from the game's player ragdoll mesh. Without that ragdoll no clerk is
        /// made, and TickReception skips animation.
        /// </summary>
        void BuildClerk()
        {
            GameObject ragdoll = StartOfRound.Instance?.playerRagdolls?.Find(p => p && p.name == "PlayerRagdoll");
            SkinnedMeshRenderer source;
            if (!ragdoll || !ragdoll.TryGetComponent(out source) || !source.sharedMesh) return;

            clerk = Group(desk, "Reception attendant", new Vector3(-.47f, 0, -.72f));
            Transform uniform = Group(clerk, "Uniform", Vector3.zero);
            // The renderer's own transform is seeded to map to the uniform, so copied bones hang
            // under it rather than under a copy of the ragdoll.
            Dictionary<Transform, Transform> copies = new Dictionary<Transform, Transform> { { source.transform, uniform } };
            Transform[] bones = Array.ConvertAll(source.bones, bone => CopyStaffBone(bone, copies));
            SkinnedMeshRenderer renderer = uniform.gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = source.sharedMesh;
            renderer.sharedMaterials = source.sharedMaterials;
            renderer.bones = bones;
            renderer.rootBone = CopyStaffBone(source.rootBone, copies);
            // The head bone's rest rotation is kept, so TickReception sets the head from rest each
            // frame instead of adding up rotations.
            clerkHead = Array.Find(bones, b => b && b.name == "spine.004");
            if (clerkHead) clerkHeadRest = clerkHead.localRotation;
            for (int i = 0; i < 2; i++)
            {
                string side = i == 0 ? "L" : "R";
                upperArms[i] = Array.Find(bones, b => b && b.name == "arm." + side + "_upper");
                forearms[i] = Array.Find(bones, b => b && b.name == "arm." + side + "_lower");
                hands[i] = Array.Find(bones, b => b && b.name == "hand." + side);
            }
            // The arms are put in the rest pose before baking, so the measured height is that of
            // the standing pose.
            PoseClerkArms(0, 0, 0, 0);

            Mesh posed = new Mesh();
            renderer.BakeMesh(posed);
            posed.RecalculateBounds();
            Bounds bakedBounds = posed.bounds;
            UnityEngine.Object.Destroy(posed);
            // Bounds are padded by 0.65 so arms raised in a gesture are not culled.
            renderer.localBounds = new Bounds(bakedBounds.center, bakedBounds.size + Vector3.one * .65f);
            // The figure is scaled to CrewStandingHeight. The 0.1 floor prevents a huge scale from
            // a degenerate mesh. Example: a baked height of 2 with a target of 1.6 gives a scale
            // of 0.8.
            float scale = CrewStandingHeight / Mathf.Max(.1f, bakedBounds.size.y);
            clerk.localScale = Vector3.one * scale;
            // Lifts the clerk so the lowest baked point rests on the desk base. A min.y of -0.1 at
            // scale 0.8 raises it 0.08.
            clerk.localPosition -= Vector3.up * bakedBounds.min.y * scale;
        }

        /// <summary>
        /// The 3-entry loop needs passButtons and passPrices from BuildReception, so this runs only
        /// after it.
        /// </summary>
        void TickReception(PlayerControllerB viewer, int pass, double now)
        {
            for (int i = 0; i < 3; i++)
            {
                // Interactability follows plugin.Ready every frame, while the texts change only
                // when the pass changes.
                passButtons[i].interactable = plugin.Ready;
                if (pass != lastPass)
                {
                    // Tiers up to the held pass show OK. Higher tiers show the upgrade cost from
                    // the current pass.
                    bool owned = pass >= i + 1;
                    string text = owned ? "OK" : GymRules.PassCost(pass, i + 1) + " BM";
                    passPrices[i].text = text;
                    string access = i == 0 ? plugin.T("Pierwsza maszyna w każdej strefie", "First machine in every bay") :
                        i == 1 ? plugin.T("Pierwsze dwie maszyny w każdej strefie", "First two machines in every bay") :
                        plugin.T("Wszystkie trzy maszyny w każdej strefie", "All three machines in every bay");
                    passButtons[i].hoverTip = GymRules.PassName(i + 1, plugin.Polish) + " · " + access + "\n" +
                        (owned ? plugin.T("Masz dostęp do odlotu", "Pass valid until departure") : text + plugin.T(" · do odlotu [E]", " · until departure [E]"));
                }
            }
            if (!clerk || !viewer) return;

            // The distances are squared: 576 is 24 m, 12.25 is 3.5 m and 25 is 5 m.
            float distance = (viewer.transform.position - clerk.position).sqrMagnitude;
            // Beyond 24 m the clerk is not animated at all this frame.
            if (distance > 576f) { visitorNear = false; return; }
            // A greeting starts at 3.5 m and ends only past 5 m. The gap between them stops it
            // flickering at one edge.
            if (!visitorNear && distance < 12.25f) { visitorNear = true; greetedAt = now; }
            if (distance > 25f) visitorNear = false;
            float wave = Gesture(now - greetedAt, 2f);
            float sale = plugin.PassSoldAt > 0 ? Gesture(now - plugin.PassSoldAt, 2.3f) : 0;
            // A sale gesture fades out the wave, so the two arms don't move at once.
            wave *= 1 - sale;
            // The breath cycle lasts 3.33 s. Wrapping at 10 s matches three full cycles, so the
            // motion has no jump.
            float breath = Mathf.Sin((float)(now % 10) * Mathf.PI * .6f);
            Vector3 local = clerk.InverseTransformPoint(viewer.transform.position);
            // Pitch adds ±2° of breathing plus a nod after a sale. Yaw turns toward the visitor,
            // clamped to ±24°.
            if (clerkHead) clerkHead.localRotation = clerkHeadRest * Quaternion.Euler(
                breath * 2 + sale * (6 + 5 * Mathf.Sin((float)(now - plugin.PassSoldAt) * 9)),
                visitorNear ? Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -24, 24) : 0, 0);
            PoseClerkArms(now, wave, sale, breath);
        }

        /// <summary>
        /// Arm targets are in desk space and are lerped from a resting pose by the gesture weights.
        /// Arm 0 waves and arm 1 makes the sale gesture.
        /// </summary>
        void PoseClerkArms(double now, float wave, float sale, float breath)
        {
            for (int i = 0; i < 2; i++)
            {
                if (!upperArms[i] || !forearms[i] || !hands[i]) continue;
                // The mirror sign comes from which side of the desk's right axis the upper arm is
                // on, so each arm's targets point outward.
                float sign = Vector3.Dot(upperArms[i].position - clerk.position, desk.right) > 0 ? 1 : -1;
                Vector3 upper = new Vector3(sign * .18f, -.91f, .23f);
                Vector3 lower = new Vector3(sign * .08f, -.68f, .6f + breath * .045f);
                if (i == 0)
                {
                    upper = Vector3.Lerp(upper, new Vector3(sign * .86f, .33f, .29f), wave);
                    lower = Vector3.Lerp(lower, new Vector3(sign * Mathf.Sin((float)(now - greetedAt) * 12) * .45f, .98f, .12f), wave);
                }
                else
                {
                    upper = Vector3.Lerp(upper, new Vector3(sign * .28f, -.4f, .81f), sale);
                    lower = Vector3.Lerp(lower, new Vector3(-sign * .30f, .14f, .97f), sale);
                }
                // The upper arm must be aimed first, since rotating it moves the forearm and hand
                // that the second aim uses.
                AimStaffBone(upperArms[i], forearms[i], desk.TransformDirection(upper));
                AimStaffBone(forearms[i], hands[i], desk.TransformDirection(lower));
            }
        }

        /// <summary>
        /// Gives a 0 to 1 envelope over [0, duration). It rises over 0.27 s and falls over the last
        /// 0.3 s.
        /// </summary>
        static float Gesture(double age, float duration)
        {
            if (age < 0 || age >= duration) return 0;
            // With duration 2, age 0.135 gives SmoothStep(0.5) = 0.5 and age 1 gives min(3.7,
            // 3.33), which clamps to 1.
            return Mathf.SmoothStep(0, 1, Mathf.Min((float)age / .27f, (duration - (float)age) / .3f));
        }

        static void AimStaffBone(Transform joint, Transform next, Vector3 direction)
        {
            // The world-space turn is multiplied in front, so the joint's child swings to lie
            // along direction.
            joint.rotation = Quaternion.FromToRotation(next.position - joint.position, direction) * joint.rotation;
        }
    }
}
