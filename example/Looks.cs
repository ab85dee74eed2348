// The host's look at the gym's visuals: the ragdoll model the clerk copies, `show body`, and the mirror, posters and clerk in `show`.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Example
{
    public partial class Host
    {
        /// <summary>
        /// Unscaled time of the mirror camera's last render; -1 means it never rendered.
        /// </summary>
        double mirrorDrawn = -1;
        bool bodyInMirror;

        // The game's ragdoll prefab: a placeholder rig and mesh like the players', kept inactive as an asset.
        void AddLooks()
        {
            var ragdoll = new GameObject("PlayerRagdoll");
            // The ragdoll gets the same placeholder rig as the players and is kept inactive, like
            // a prefab asset.
            Rig(ragdoll.AddComponent<SkinnedMeshRenderer>(), ragdoll.transform);
            ragdoll.SetActive(false);
            Round.playerRagdolls.Add(ragdoll);
            // In first person the game draws the local body only as a shadow.
            Player.thisPlayerModel.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            RenderPipelineManager.endCameraRendering += Drawn;
        }

        // As the renderer, at the end of a camera's render: notes when the mirror's camera drew and whether the local body was in it.
        void Drawn(ScriptableRenderContext context, Camera camera)
        {
            // Every camera ends up here, and only the one named "Mirror camera" is recorded.
            if (camera.name != "Mirror camera") return;
            var body = Player.thisPlayerModel;
            mirrorDrawn = Time.unscaledTime;
            // The body counts as seen only when its renderer is enabled, not shadow-only, and its
            // layer bit is in the culling mask: layer 3 needs bit 8.
            bodyInMirror = body.enabled && body.shadowCastingMode != ShadowCastingMode.ShadowsOnly && (camera.cullingMask & 1 << body.gameObject.layer) != 0;
        }

        static string At(Transform t) => t.position.ToString("F2");
        static Transform Bone(SkinnedMeshRenderer model, string name) => model.bones.FirstOrDefault(b => b && b.name == name);
        static string Name(Component c) => c.name.Replace(" XUAIGNORE", "");

        void ShowBody()
        {
            var model = Player.thisPlayerModel;
            var mesh = model.sharedMesh;
            Print("body: mesh " + (mesh ? mesh.name + ", size " + mesh.bounds.size.ToString("F2") : "none"));
            // Bones are looked up by name on the local body.
            Print("body: hips " + At(Bone(model, "spine")) + ", hands " + At(Bone(model, "hand.L")) + " " + At(Bone(model, "hand.R"))
                + ", feet " + At(Bone(model, "foot.L")) + " " + At(Bone(model, "foot.R")));
        }

        // The mirror within 10 m, the posters within 4 m, the clerk within 6 m.
        void ShowGym()
        {
            var gym = GameObject.Find("CompanyGym");
            if (!gym) return;
            Vector3 eye = Player.gameplayCamera.transform.position, at = Player.transform.position;
            // Only the first "Silvered glass" is checked, and only within 10 m of the eye.
            // Positions are given in the glass's local space.
            if (gym.transform.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Silvered glass") is Transform glass && (glass.position - eye).magnitude <= 10)
            {
                var camera = glass.parent.Find("Mirror camera");
                Print("mirror: your eye " + glass.InverseTransformPoint(eye).ToString("F2") + " from the glass; its camera at " + glass.InverseTransformPoint(camera.position).ToString("F2")
                    + (mirrorDrawn < 0 ? ", never drawn" : ", drawn " + F(Time.unscaledTime - (float)mirrorDrawn) + " s ago" + (bodyInMirror ? " with your body" : "")));
            }
            foreach (var poster in gym.transform.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Training poster ")))
            {
                Vector3 local = poster.InverseTransformPoint(eye);
                // Distance runs from the eye to the nearest point of a 7.42 by 2.38 rectangle in
                // the poster's plane. An eye at local (5, 0, 1) is 1.63 m from (3.71, 0, 0), so
                // that poster is shown.
                if ((new Vector3(Mathf.Clamp(local.x, -3.71f, 3.71f), Mathf.Clamp(local.y, -1.19f, 1.19f), 0) - local).magnitude > 4) continue;
                // Texts are keyed by object name without the " XUAIGNORE" suffix.
                var texts = poster.GetComponentsInChildren<TMP_Text>().ToDictionary(Name, t => Clean(t.text));
                // A row joins columns 1 to 3 of a key, such as "Rank 1" to "Rank 3" or "Value 0-1"
                // to "Value 0-3".
                string Row(string first, string key) => first + ": " + string.Join(" | ", Enumerable.Range(1, 3).Select(k => texts[key + k]));
                Print(poster.name.ToLowerInvariant() + ": " + texts["Build title"] + " · " + Row(texts["Effect heading"], "Rank "));
                // Effect rows are numbered from 0 and printed until a number is missing.
                for (int r = 0; texts.ContainsKey("Effect " + r); r++) Print("  " + Row(texts["Effect " + r], "Value " + r + "-"));
                Print("  " + texts["Ability"]);
            }
            var clerk = gym.transform.GetComponentsInChildren<SkinnedMeshRenderer>().FirstOrDefault(r => r.name == "Uniform");
            if (clerk && (clerk.transform.position - at).magnitude <= 6)
            {
                Transform head = Bone(clerk, "spine.004"), body = clerk.transform.parent;
                // The head's yaw is read in its parent's space, and the player's bearing in the
                // clerk body's space.
                Vector3 look = head.parent.InverseTransformDirection(head.forward), you = body.InverseTransformPoint(at);
                string Hand(string side)
                {
                    // Hand offsets from the head are scaled by the body's vertical scale to give
                    // metres.
                    Vector3 hand = (body.InverseTransformPoint(Bone(clerk, "hand." + side).position) - body.InverseTransformPoint(head.position)) * body.lossyScale.y;
                    // A hand above the head reads as waving. Otherwise, more than 0.45 m ahead
                    // reads as a sale gesture.
                    return (side == "L" ? "left" : "right") + " hand " + F(Mathf.Abs(hand.y)) + (hand.y > 0 ? " m above" : " m below") + " the head, " + F(hand.z) + " m ahead"
                        + (hand.y > 0 ? " (waving)" : hand.z > .45f ? " (sale gesture)" : "");
                }
                Print("clerk: head turned " + Mathf.RoundToInt(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg) + "° (you at " + Mathf.RoundToInt(Mathf.Atan2(you.x, you.z) * Mathf.Rad2Deg) + "°); "
                    + Hand("L") + "; " + Hand("R"));
            }
        }
    }
}
