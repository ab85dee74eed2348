/*
 * Computes per-vertex offsets that reshape a skinned player mesh into one of four body presets,
 * chosen by perk. Offsets finds bone positions from the bind poses and builds limb segments
 * between named bone pairs. It swells each vertex by its bone weights, then widens or deepens the
 * torso inside a frame built from the spine, head and upper-arm bones. The returned array lines up
 * with the input vertices and holds offsets only, not final positions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CompanyGym
{
    sealed class GymPhysique
    {
        internal readonly float Chest, Depth, Waist, Shoulders;
        internal readonly float Arm, Forearm, Thigh, Calf, LegLength;
        GymPhysique(float chest, float depth, float waist, float shoulders, float arm, float forearm,
            float thigh, float calf, float legLength)
        {
            Chest = chest; Depth = depth; Waist = waist; Shoulders = shoulders; Arm = arm;
            Forearm = forearm; Thigh = thigh; Calf = calf; LegLength = legLength;
        }

        /// <summary>
        /// Any perk other than these four throws.
        /// </summary>
        internal static GymPhysique For(GymPerk type)
        {
            switch (type)
            {
                case GymPerk.Strongman: return Strongman;
                case GymPerk.Runner: return Sprinter;
                case GymPerk.Distance: return Endurance;
                case GymPerk.Agile: return Acrobat;
                default: throw new ArgumentOutOfRangeException("type");
            }
        }

        /// <summary>
        /// A segment runs from one bone's pivot toward the next bone's pivot. The default value has
        /// zero length and so gives no offset, which leaves unmatched bones unchanged.
        /// </summary>
        struct Segment
        {
            internal Vector3 Start, Axis;
            internal float Length, Girth, Peak, Stretch;
            internal bool Head, UpperArm;

            /// <summary>
            /// The vertex is split into a part along the axis and a part perpendicular to it. The
            /// perpendicular part is scaled by Girth times a falloff, and the along part by
            /// Stretch. Example with Peak .3: at t = .3, d is 0 and the falloff is 1; at t = 1, d
            /// is 1 and the falloff is .58.
            /// </summary>
            internal Vector3 Offset(Vector3 vertex, float weight)
            {
                if (weight <= 0 || Length <= 0) return Vector3.zero;
                Vector3 r = vertex - Start;
                float along = Vector3.Dot(r, Axis), t = Mathf.Clamp01(along / Length);
                float d = t < Peak ? (Peak - t) / Peak : (t - Peak) / (1 - Peak);
                float mass = 1 - Mathf.SmoothStep(0, 1, d), falloff = Mathf.Lerp(.58f, 1, mass);
                return ((r - along * Axis) * (Girth * falloff) + Axis * (along * Stretch)) * weight;
            }
        }

        internal Vector3[] Offsets(Vector3[] vertices, BoneWeight[] weights, Matrix4x4[] bind, Transform[] bones)
        {
            var segments = new Segment[bind.Length];
            // A bind pose maps mesh space into bone space, so the translation column of its
            // inverse is that bone's pivot in mesh space.
            var pivots = Array.ConvertAll(bind, m => (Vector3)m.inverse.GetColumn(3));
            var indices = new Dictionary<string, int>(StringComparer.Ordinal);
            void SetSegment(string name, string next, float girth, float peak, float stretch)
            {
                if (!indices.TryGetValue(name, out int i) || !indices.TryGetValue(next, out int j)) return;
                Vector3 delta = pivots[j] - pivots[i];
                segments[i] = new Segment
                {
                    Start = pivots[i], Axis = delta.normalized, Length = delta.magnitude,
                    Girth = girth, Peak = peak, Stretch = stretch,
                    UpperArm = name.EndsWith("_upper", StringComparison.Ordinal)
                };
            }
            Segment Get(int index) => index < 0 || index >= segments.Length ? default(Segment) : segments[index];
            // Bones that are null are skipped, and a later bone with the same name overwrites an
            // earlier one.
            for (int i = 0; i < Math.Min(bind.Length, bones.Length); i++)
                if (bones[i]) indices[bones[i].name] = i;

            // Arms only gain girth, while the thigh and shin are also stretched along the bone by
            // LegLength.
            foreach (string limb in new[] { "L", "R" })
            {
                SetSegment("arm." + limb + "_upper", "arm." + limb + "_lower", Arm, .30f, 0f);
                SetSegment("arm." + limb + "_lower", "hand." + limb, Forearm, .30f, 0f);
                SetSegment("thigh." + limb, "shin." + limb, Thigh, .44f, LegLength);
                SetSegment("shin." + limb, "foot." + limb, Calf, .31f, LegLength);
            }
            var torso = Vector3.zero; var up = Vector3.zero; var side = Vector3.zero; var front = Vector3.zero;
            float height = 0, width = 0;
            // The torso frame needs spine.004, spine and both upper arms. If any is missing,
            // height and width stay 0 and torso shaping is skipped for every vertex, although
            // spine.004 is still flagged as the head.
            if (indices.TryGetValue("spine.004", out int head))
            {
                segments[head].Head = true;
                if (indices.TryGetValue("spine", out int spine) &&
                    indices.TryGetValue("arm.L_upper", out int left) && indices.TryGetValue("arm.R_upper", out int right))
                {
                    torso = pivots[spine]; up = (pivots[head] - torso).normalized;
                    height = Vector3.Distance(pivots[head], torso);
                    // Side is projected off the up axis so that the frame's axes are
                    // perpendicular.
                    side = Vector3.ProjectOnPlane(pivots[right] - pivots[left], up).normalized;
                    width = Vector3.Distance(pivots[left], pivots[right]) * .5f;
                    // Forward is a separate plane direction, with handedness checked below.
                    front = Vector3.Cross(side, up).normalized;
                    // Front is flipped if the left toe points behind it, so positive sagittal
                    // always means toward the toes.
                    if (indices.TryGetValue("toe.L", out int toe) && indices.TryGetValue("foot.L", out int foot) &&
                        Vector3.Dot(front, pivots[toe] - pivots[foot]) < 0) front = -front;
                }
            }

            var result = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 source = vertices[i]; BoneWeight weight = weights[i];
                Segment a = Get(weight.boneIndex0), b = Get(weight.boneIndex1);
                Segment c = Get(weight.boneIndex2), d = Get(weight.boneIndex3);
                result[i] = a.Offset(source, weight.weight0) + b.Offset(source, weight.weight1) +
                            c.Offset(source, weight.weight2) + d.Offset(source, weight.weight3);
                if (height <= 0 || width <= 0) continue;

                Vector3 local = source - torso;
                float v = Vector3.Dot(local, up) / height;
                float lateral = Vector3.Dot(local, side), sagittal = Vector3.Dot(local, front);
                float headWeight = (a.Head ? weight.weight0 : 0) + (b.Head ? weight.weight1 : 0) +
                                   (c.Head ? weight.weight2 : 0) + (d.Head ? weight.weight3 : 0);
                // The body mask is zero for head-weighted vertices. It ramps in from −.33 to −.03
                // of torso height, ramps out from .89 to 1.07, and fades between .95 and 1.61
                // half-shoulder-widths to the side, which leaves out the outer arms.
                float body = (1 - headWeight) * Ramp(-.33f, -.03f, v) * (1 - Ramp(.89f, 1.07f, v)) *
                             (1 - Ramp(.95f, 1.61f, Mathf.Abs(lateral) / width));
                if (body <= 0) continue;
                float mid = Ramp(.06f, .57f, v);
                float arm = (a.UpperArm ? weight.weight0 : 0) + (b.UpperArm ? weight.weight1 : 0) +
                            (c.UpperArm ? weight.weight2 : 0) + (d.UpperArm ? weight.weight3 : 0);
                // The scale blends from Waist below .06 of height to Chest above .57. Upper-arm
                // weight reduces the sideways push, because those vertices already get their own
                // segment offset.
                float sideOffset = lateral * Mathf.Lerp(Waist, Chest, mid) * (1 - arm);
                // Sagittal distance is clamped to between −26% and +32% of torso height before
                // scaling.
                float frontOffset = Mathf.Clamp(sagittal, -height * .26f, height * .32f) * Mathf.Lerp(Waist, Depth, mid);
                result[i] += body * (side * sideOffset + front * frontOffset);
            }
            return result;
        }

        static float Ramp(float from, float to, float value) =>
            Mathf.SmoothStep(0, 1, Mathf.InverseLerp(from, to, value));

        /// <summary>
        /// The arguments follow the constructor order: chest, depth, waist, shoulders, arm,
        /// forearm, thigh, calf and leg length. Negative values shrink the body.
        /// </summary>
        static readonly GymPhysique Strongman = new GymPhysique(.43f, .52f, .20f, .50f, 1.02f, 1.05f, .50f, .37f, 0);
        static readonly GymPhysique Sprinter = new GymPhysique(.025f, .025f, -.045f, .025f, .04f, .02f, .83f, .71f, .125f);
        static readonly GymPhysique Endurance = new GymPhysique(.31f, .77f, -.075f, .25f, .055f, .01f, .045f, .08f, 0);
        static readonly GymPhysique Acrobat = new GymPhysique(-.16f, -.21f, -.18f, -.11f, -.22f, -.16f, -.20f, -.16f, -.1f);
    }
}
