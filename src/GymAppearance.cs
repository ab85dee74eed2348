/*
 * Reshapes and poses one player's skinned character on each Render call. Render first undoes the
 * bone changes it made on the previous call. It then swaps each renderer's mesh for a
 * muscle-sculpted copy that matches the level. Next it snapshots every skeletal bone and cosmetic,
 * and overrides the pose for the first case that applies: an exercise session, a seat, a standing
 * facility spot, an ability, or a flex. Most poses reset the skeleton to a neutral pose rebuilt
 * from the bind poses, move it rigidly onto an anchor with AlignPose, and finish feet and hands
 * with the two-bone solver SolveLimb. Dispose restores the bones, renderer flags, original meshes
 * and bounds, and destroys the sculpted meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GameNetcodeStuff;
using Unity.Collections;
using UnityEngine;

namespace CompanyGym;

internal sealed class GymAppearance : IDisposable
{
	/// <summary>
	/// Per-renderer record holding the original mesh, one sculpted mesh per level (level k at index
	/// k-1), the perk the sculpt was made for, the original local bounds, and the renderer flags
	/// read before they were first overridden.
	/// </summary>
	private sealed class Skin
	{
		internal SkinnedMeshRenderer? Renderer;
		internal Mesh? Original;
		internal Mesh[]? Muscles;
		internal GymPerk Shape;
		internal Bounds Bounds;
		/// <summary>
		/// RenderFlagsApplied is true only while the two Original fields hold values read from the
		/// renderer; RestoreRenderFlags writes them back and clears it.
		/// </summary>
		internal bool RenderFlagsApplied, OriginalOffscreen, OriginalRecalculation;
	}

	/// <summary>
	/// Finds a hand's bones by name, "hand.&lt;side&gt;", "finger1".."finger5" with the side
	/// suffix, and the ".001" tips; any bone not found stays null, and index 0 is finger1.
	/// </summary>
	private sealed class HandBones
	{
		internal readonly string Side;
		internal readonly Transform? Wrist;
		internal readonly Transform?[] Fingers = new Transform?[5];
		internal readonly Transform?[] Tips = new Transform?[5];

		internal HandBones(string side, Dictionary<string, Transform> bones)
		{
			Side = side;
			bones.TryGetValue("hand." + side, out Wrist);
			for (int i = 0; i < Fingers.Length; i++)
			{
				string name = "finger" + (i + 1) + "." + side;
				bones.TryGetValue(name, out Fingers[i]);
				bones.TryGetValue(name + ".001", out Tips[i]);
			}
		}

		/// <summary>
		/// Builds a palm frame from the knuckles of fingers 2 to 5 only (indices 1 to 4), skipping
		/// index 0. center is their average, forward runs from the wrist to that center, and normal
		/// is forward crossed with the span from the first to the last knuckle found.
		/// </summary>
		internal bool PalmFrame(out Vector3 center, out Vector3 forward, out Vector3 normal)
		{
			normal = forward = center = Vector3.zero;
			Vector3 first = Vector3.zero;
			Vector3 last = Vector3.zero;
			int count = 0;
			for (int i = 1; i < Fingers.Length; i++)
				if (Fingers[i] is { } knuckle && knuckle)
				{
					last = knuckle.position;
					if (count == 0) first = last;
					center += last;
					count++;
				}
			// With fewer than two knuckles there is no span to build the normal from, so the frame
			// is rejected and the outputs stay zero.
			if (count < 2) return false;
			center /= count;
			forward = (center - Wrist!.position).normalized;
			normal = Vector3.Cross(forward, last - first).normalized;
			return true;
		}
	}

	/// <summary>
	/// Snapshot of one transform's local position, rotation and scale.
	/// </summary>
	private struct BoneFrame
	{
		internal Transform Bone;
		internal Vector3 Position;
		internal Quaternion Rotation;
		internal Vector3 Scale;
	}

	/// <summary>
	/// Order matters: index 0 is "L" and index 1 is "R", which matches the hands and viewHands
	/// arrays.
	/// </summary>
	private static readonly string[] Sides = { "L", "R" };
	/// <summary>
	/// The three pose tables have twelve entries each and are indexed by the pose number from
	/// PoseOf after the ValidStation check. Lean is in degrees about the player's right axis. The
	/// hand vectors are offsets from the head along (right*side, up, forward).
	/// </summary>
	private static readonly float[] PoseLean = { 0, -6, -4, 10, 12, -8, 15, 4, -9, -3, 6, 2 };
	private static readonly Vector3[] PoseLeft = { new(.55f, .13f, 0), new(.36f, -.7f, .12f), new(.39f, .46f, .12f), new(.24f, -.13f, .34f), new(.28f, -.61f, .27f), new(.4f, .15f, .19f), new(.25f, -.54f, -.2f), new(.83f, -.15f, 0), new(.42f, .3f, .19f), new(.26f, -.55f, -.05f), new(.28f, -.35f, .3f), new(.21f, -.26f, .24f) };
	private static readonly Vector3[] PoseRight = { new(.55f, .13f, 0), new(.36f, -.7f, .12f), new(.39f, .46f, .12f), new(.34f, -.33f, .48f), new(.25f, -.68f, -.12f), new(.31f, -.31f, .35f), new(.26f, -.05f, .42f), new(.8f, .05f, .06f), new(.39f, .27f, .22f), new(.18f, .26f, .23f), new(.3f, -.35f, .32f), new(.67f, .2f, .1f) };

	internal readonly PlayerControllerB Player;
	private readonly List<Skin> skins = new();
	/// <summary>
	/// Skeleton bones keyed by name. If two bones share a name, the later one in the renderer's
	/// bone list wins.
	/// </summary>
	private readonly Dictionary<string, Transform> bones = new(StringComparer.Ordinal);
	/// <summary>
	/// Bones sorted parents before children. AlignPose can then set world poses in order, with each
	/// child written after its parent has moved, so the parent's move does not displace it.
	/// </summary>
	private readonly Transform[] orderedBones;
	/// <summary>
	/// Scratch arrays for AlignPose, parallel to orderedBones, that hold world poses captured
	/// before the skeleton is moved.
	/// </summary>
	private readonly Vector3[] posePositions;
	private readonly Quaternion[] poseRotations;
	private readonly HandBones[] hands;
	/// <summary>
	/// First-person arm hands, built from the arms renderer; null when the player has no arms
	/// renderer.
	/// </summary>
	private readonly HandBones[]? viewHands;
	/// <summary>
	/// Snapshots taken by Render and Remember, undone by RestoreFrame.
	/// </summary>
	private readonly List<BoneFrame> frame = new();
	/// <summary>
	/// Local transforms at bind pose for each bone whose parent is also a skinned bone. Applying
	/// them resets those bones while leaving other bones as they are.
	/// </summary>
	private readonly List<BoneFrame> neutral = new();
	/// <summary>
	/// World rotation of each foot bone from the last AlignPose, without the hinge. Callers reapply
	/// it after leg IK so the feet keep the body's turned-but-unhinged orientation.
	/// </summary>
	private readonly Dictionary<Transform, Quaternion> exerciseFeet = new();
	/// <summary>
	/// Each bone's bind pose expressed in the player root's space; Side reads it to tell left from
	/// right.
	/// </summary>
	private readonly Dictionary<Transform, Matrix4x4> bindCharacter = new();
	private Transform[] cosmetics = Array.Empty<Transform>();
	private bool frameApplied;
	/// <summary>
	/// Unscaled time after which the cosmetics list is rescanned; RefreshCosmetics sets it to 0 to
	/// force a rescan on the next Render.
	/// </summary>
	private float nextCosmetics;

	/// <summary>
	/// Falls back from the spine.004 bone to the gameplay camera, then to the player root.
	/// </summary>
	internal Transform Helmet => bones.TryGetValue("spine.004", out Transform helmet) && helmet ? helmet : Player.gameplayCamera ? Player.gameplayCamera.transform : Player.transform;
	internal float GripError { get; private set; }
	internal float FootError { get; private set; }
	/// <summary>
	/// Counts renderers that currently hold sculpted meshes.
	/// </summary>
	internal int MeshCount => skins.Count(s => s.Muscles != null);
	internal void RefreshCosmetics() => nextCosmetics = 0;

	internal GymAppearance(PlayerControllerB player)
	{
		Player = player;
		SkinnedMeshRenderer? model = player.thisPlayerModel;
		Transform[] modelBones = model && model.sharedMesh ? model.bones : Array.Empty<Transform>();
		if (model && model.sharedMesh)
		{
			Matrix4x4[] binds = model.sharedMesh.bindposes;
			for (int i = 0; i < modelBones.Length; i++)
			{
				Transform bone = modelBones[i];
				if (bone)
				{
					bones[bone.name] = bone;
					// binds[i].inverse takes the bone from bind space to mesh space. Multiplying
					// by the model's local-to-world and the player's world-to-local gives the
					// bone's bind pose in player space, using the renderer's placement at
					// construction time.
					if (i < binds.Length)
						bindCharacter[bone] = player.transform.worldToLocalMatrix * model.transform.localToWorldMatrix * binds[i].inverse;
				}
			}
		}
		// Hands are built even when the bone map is empty; their wrists and fingers are then null.
		hands = new[] { new HandBones("L", bones), new HandBones("R", bones) };
		if (player.thisPlayerModelArms)
		{
			Dictionary<string, Transform> viewBones = new(StringComparer.Ordinal);
			foreach (Transform? bone in player.thisPlayerModelArms.bones)
				if (bone)
					viewBones[bone.name] = bone;
			viewHands = new[] { new HandBones("L", viewBones), new HandBones("R", viewBones) };
		}
		// Ordering by depth puts every parent ahead of its descendants, which AlignPose relies on.
		orderedBones = bones.Values.OrderBy(Depth).ToArray();
		posePositions = new Vector3[orderedBones.Length];
		poseRotations = new Quaternion[orderedBones.Length];
		if (model && model.sharedMesh)
		{
			Dictionary<Transform, int> boneIndex = new();
			for (int i = 0; i < modelBones.Length; i++)
				if (modelBones[i]) boneIndex[modelBones[i]] = i;
			Matrix4x4[] binds = model.sharedMesh.bindposes;
			// binds[parent] * binds[child].inverse is the child's bind transform in its parent's
			// space, that is, its local transform at bind. A bone whose parent is not skinned, or
			// whose index has no bind pose, gets no entry.
			foreach (Transform bone in orderedBones)
				if (bone.parent && boneIndex.TryGetValue(bone.parent, out int parent) && boneIndex.TryGetValue(bone, out int child) && parent < binds.Length && child < binds.Length)
				{
					Matrix4x4 local = binds[parent] * binds[child].inverse;
					neutral.Add(new BoneFrame { Bone = bone, Position = local.GetColumn(3), Rotation = local.rotation, Scale = local.lossyScale });
				}
		}
		// The main model, both LODs and the first-person arms are reshaped together. A renderer
		// that is missing or has no shared mesh is skipped, so skins[0] is the first present
		// renderer, not necessarily the main model.
		SkinnedMeshRenderer?[] renderers = { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2, player.thisPlayerModelArms };
		foreach (SkinnedMeshRenderer? renderer in renderers)
			if (renderer && renderer.sharedMesh)
				skins.Add(new Skin { Renderer = renderer, Original = renderer.sharedMesh, Bounds = renderer.localBounds });
	}

	/// <summary>
	/// Counts ancestors up to the scene root, so a root transform has depth 0.
	/// </summary>
	private static int Depth(Transform transform)
	{
		int depth = 0;
		for (Transform current = transform; current.parent; current = current.parent)
			depth++;
		return depth;
	}

	/// <summary>
	/// Returns the height of the upper-arm midpoint above the capsule bottom, where the bottom sits
	/// at player y + center.y - height/2. Example: height 2, center.y 1, player at y 0, shoulders
	/// at y 1.6 gives 1.6, which lies inside the accepted range of 1.1 to 2. A value outside 55% to
	/// 100% of the height falls back to 80%.
	/// </summary>
	internal float ShoulderHeight(CharacterController body)
	{
		if (bones.TryGetValue("arm.L_upper", out Transform? left) && bones.TryGetValue("arm.R_upper", out Transform? right))
		{
			float fitted = (left.position.y + right.position.y) * .5f - Player.transform.position.y - body.center.y + body.height * .5f;
			if (fitted >= body.height * .55f && fitted <= body.height) return fitted;
		}
		return body.height * .8f;
	}

	/// <summary>
	/// Reach is the left hand's forearm length (wrist to parent) plus upper-arm length (parent to
	/// grandparent) plus 0.1. Without that chain it is 40% of the capsule height.
	/// </summary>
	internal float ArmReach(CharacterController body)
	{
		Transform? wrist = hands[0].Wrist;
		if (wrist && wrist.parent && wrist.parent.parent)
			return Vector3.Distance(wrist.position, wrist.parent.position) + Vector3.Distance(wrist.parent.position, wrist.parent.parent.position) + .1f;
		return body.height * .4f;
	}

	/// <summary>
	/// Does nothing unless Render saved a frame. Otherwise it writes every saved local transform
	/// back and empties the list so the same frame cannot be restored twice.
	/// </summary>
	internal void RestoreFrame()
	{
		if (!frameApplied) return;
		foreach (BoneFrame saved in frame)
			if (saved.Bone)
			{
				saved.Bone.localPosition = saved.Position;
				saved.Bone.localRotation = saved.Rotation;
				saved.Bone.localScale = saved.Scale;
			}
		frame.Clear();
		frameApplied = false;
	}

	/// <summary>
	/// Appends a snapshot without checking for duplicates; a destroyed or null transform is
	/// skipped.
	/// </summary>
	private void Remember(Transform? bone)
	{
		if (bone) frame.Add(new BoneFrame { Bone = bone, Position = bone.localPosition, Rotation = bone.localRotation, Scale = bone.localScale });
	}

	/// <summary>
	/// Undoes the previous call's bone changes before doing anything else, so each call starts from
	/// the current animated pose and not from its own earlier output.
	/// </summary>
	internal void Render(int level, GymSession? session, GymWorld? world, double now, double flexStarted = -100)
	{
		RestoreFrame();
		if (!Player || Player.isPlayerDead) return;
		// The perk is only looked up when a level is asked for. A perk that is not a valid type
		// forces level 0, so no sculpt is used.
		GymPerk shape = level > 0 ? GymPlugin.Instance.PerkOf(Player.actualClientId) : 0;
		if (!GymRules.IsType(shape)) level = 0;
		// seat is -1 when there is no world; any non-negative seat other than the shower counts as
		// seated.
		int seat = world != null ? GymPlugin.Instance.SeatOf(Player.actualClientId) : -1;
		// The shower does not count as seated.
		bool seated = seat >= 0 && seat != (int)Facility.Shower;
		// Becomes true when some renderer shows a mesh that is neither its original nor one of
		// ours. ApplyBuild then widens bones as a substitute for the sculpt.
		bool meshChanged = false;
		foreach (Skin target in skins)
		{
			if (!target.Renderer) continue;
			// While any override is active, matrices are recalculated on every render. Offscreen
			// updates are forced during a session or a seat; otherwise the renderer's own setting
			// is kept.
			if (level > 0 || session != null || seated)
			{
				if (!target.RenderFlagsApplied)
				{
					target.OriginalOffscreen = target.Renderer.updateWhenOffscreen;
					target.OriginalRecalculation = target.Renderer.forceMatrixRecalculationPerRender;
					target.RenderFlagsApplied = true;
				}
				target.Renderer.forceMatrixRecalculationPerRender = true;
				target.Renderer.updateWhenOffscreen = session != null || seated || target.OriginalOffscreen;
			}
			else RestoreRenderFlags(target);
			Mesh? current = target.Renderer.sharedMesh;
			bool owns = target.Muscles != null && Array.IndexOf(target.Muscles, current) >= 0;
			// Another component has swapped this renderer's mesh, so the renderer is left
			// untouched, bounds included, and only flagged.
			if (current != target.Original && !owns)
			{
				meshChanged = true;
				continue;
			}
			// The perk changed since the sculpt was made. The original is put back before the old
			// meshes are destroyed so the renderer never holds a destroyed mesh.
			if (level > 0 && target.Muscles != null && target.Shape != shape)
			{
				if (owns) target.Renderer.sharedMesh = target.Original;
				foreach (Mesh? old in target.Muscles) if (old) UnityEngine.Object.Destroy(old);
				target.Muscles = null;
			}
			if (level > 0 && target.Muscles == null)
			{
				// The mesh returned by Read is destroyed in the finally block even if sculpting
				// throws. When SculptLevels returns null, Muscles stays null and the sculpt is
				// tried again on the next call.
				Mesh readable = GymMeshReadback.Read(target.Original!, target.Renderer, Player.thisPlayerModel, skins[0].Original!);
				try
				{
					target.Shape = shape;
					target.Muscles = SculptLevels(readable, target.Renderer, shape);
				}
				finally { UnityEngine.Object.Destroy(readable); }
			}
			if (target.Muscles != null)
			{
				// Level 0 shows the original mesh; level k shows Muscles[k-1].
				Mesh desired = level == 0 ? target.Original! : target.Muscles[level - 1];
				if (current != desired) target.Renderer.sharedMesh = desired;
			}
			Bounds bounds = target.Bounds;
			// Sculpted meshes extend past the original shape, so the bounds grow by 15% of their
			// diagonal. Example: size magnitude 2 grows each dimension by 0.3.
			if (level > 0) bounds.Expand(bounds.size.magnitude * .15f);
			target.Renderer.localBounds = bounds;
		}
		// Nothing is posed, so no frame is saved and the next RestoreFrame does nothing.
		if (level == 0 && session == null && !seated) return;
		// Every skeletal bone is snapshotted before any change so RestoreFrame can undo all of
		// them.
		foreach (Transform bone in orderedBones) Remember(bone);
		if (Time.unscaledTime >= nextCosmetics)
		{
			nextCosmetics = Time.unscaledTime + 1;
			// Cosmetic roots are found by component type name, including inactive children, and
			// each transform is listed once.
			cosmetics = Player.GetComponentsInChildren<MonoBehaviour>(true).Where(component => component && component.GetType().Name == "CosmeticInstance").Select(component => component.transform).Distinct().ToArray();
		}
		foreach (Transform cosmetic in cosmetics) Remember(cosmetic);
		frameApplied = true;
		// The exercise pose resets to neutral and aligns to the station here. Legs and hands are
		// finished only after ApplyBuild has changed proportions.
		if (session != null && world != null) ExercisePose(session, world, now);
		bool drinkingCoffee = seat == (int)Facility.Coffee;
		bool washingHands = seat == (int)Facility.Washbasin;
		bool standing = drinkingCoffee || washingHands;
		if (standing)
		{
			// Standing spots start from the bind pose rebuilt in the constructor, so the animator's
			// current pose does not carry into the seated alignment.
			foreach (BoneFrame saved in neutral)
				if (saved.Bone)
				{
					saved.Bone.localPosition = saved.Position;
					saved.Bone.localRotation = saved.Rotation;
					saved.Bone.localScale = saved.Scale;
				}
			Transform spot = world!.Anchor(seat);
			// The washbasin spot uses hip height 1.16 with a 24 degree lean about the spot's right
			// axis; the coffee spot uses 1.26 with no lean.
			AlignPose(spot, spot.TransformPoint(Vector3.up * (washingHands ? 1.16f : 1.26f)), washingHands ? Quaternion.AngleAxis(24, spot.right) : Quaternion.identity, false);
		}
		// sit runs from standing (0) to fully seated (1). The toilet takes it from ToiletPose;
		// every other seat uses 1.
		float sit = seat == (int)Facility.Toilet ? GymPlugin.Instance.ToiletPose(now) : 1;
		if (seated && !standing) AlignSeat(world!.Anchor(seat), sit, seat == (int)Facility.Toilet);
		if (level > 0)
		{
			GymPhysique physique = GymPhysique.For(shape);
			// progress reaches 1 at the top level.
			float progress = level / (float)GymRules.MaxLevel;
			// grounded is true only when not seated and either not exercising or at one of the listed
			// stations.
			bool grounded = !seated && (session == null || session.Station == 1 || session.Station == 3 || session.Station == 4 || session.Station == 6 || session.Station == 7 || session.Station == 8 || session.Station == 11);
			ApplyBuild(physique, progress, meshChanged, grounded);
		}
		// Standing spots finish with their own arm and leg poses and skip the seat, exercise, ability
		// and flex poses below.
		if (washingHands) { WashHands(world!, (float)(now - GymPlugin.Instance.HandWashStarted)); return; }
		if (drinkingCoffee) { DrinkCoffee(world!, (float)(now - GymPlugin.Instance.CoffeeStarted)); return; }
		if (seated)
		{
			SeatPose(world!.Anchor(seat), sit, seat == (int)Facility.Toilet);
		}
		else if (session != null && world != null)
		{
			FinishLegs(session, world, now);
			FinishHands(session, world, now);
		}
		else if (level > 0 && GymPlugin.Instance.Powers.Pose(Player, out int power, out Vector3 powerTarget, out Vector3 forward, out float phase))
			AbilityPose(power, powerTarget, forward, phase);
		else if (level > 0 && now >= flexStarted && now < flexStarted + GymRewards.FlexSeconds)
		{
			// The flex blend ramps up over its first 0.35 s and down over its last 0.35 s.
			// Example: 0.175 s after the start the first factor is 0.5.
			float flex = Mathf.Clamp01((float)(now - flexStarted) / .35f) * Mathf.Clamp01((float)(flexStarted + GymRewards.FlexSeconds - now) / .35f);
			FlexPose(flex);
		}
	}

	/// <summary>
	/// Poses the body for an active power; phase runs from 0 to 1 over the move.
	/// </summary>
	private void AbilityPose(int kind, Vector3 target, Vector3 forward, float phase)
	{
		Transform root = Player.transform;
		if (!bones.TryGetValue("spine", out Transform? spine)) return;
		// Slide uses a fixed crouch in place of the phase-driven pose below and ignores target,
		// forward and phase.
		if (kind == GymPowers.Slide)
		{
			// Slide drops the spine 0.65 units, pitches the trunk 22 degrees, and sends the left
			// foot ahead and the right foot tucked in, in player-root space.
			spine.position -= Vector3.up * .65f;
			if (bones.TryGetValue("spine.002", out Transform? trunk)) trunk.rotation = Quaternion.AngleAxis(-22, root.right) * trunk.rotation;
			if (bones.TryGetValue("foot.L", out Transform? left)) SolveLimb(left, root.TransformPoint(new Vector3(-.16f, .14f, .83f)), root.forward);
			if (bones.TryGetValue("foot.R", out Transform? tucked)) SolveLimb(tucked, root.TransformPoint(new Vector3(.2f, .14f, .19f)), root.forward);
			return;
		}
		CharacterController body = Player.thisController;
		// right is the horizontal axis perpendicular to forward. It serves as the lean axis and
		// spreads the hands apart.
		Vector3 right = Vector3.Cross(Vector3.up, forward);
		// Grip center: the target pulled back by the capsule radius plus 0.06 along forward, then
		// moved vertically by the capsule-bottom offset less 0.025.
		Vector3 gripCenter = target - forward * (body.radius + .06f) + Vector3.up * (body.center.y - body.height * .5f - .025f);
		// Envelope that rises between phase 0.12 and 0.55 and falls between 0.7 and 1; at phase
		// 0.6 it equals 1. It drives the crouch, the 31 degree lean and the foot lift.
		float raised = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.12f, .55f, phase)) * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.7f, 1, phase)));
		spine.position -= Vector3.up * (.49f * raised);
		if (bones.TryGetValue("spine.002", out Transform? upperSpine))
			upperSpine.rotation = Quaternion.AngleAxis(31 * raised, right) * upperSpine.rotation;
		for (int hand = 0; hand < hands.Length; hand++)
		{
			int side = Side(Sides[hand]);
			float delay = hand * .035f;
			// Each hand plants 0.035 phase later than the one before it, ramping in over 0.13 and
			// releasing between 0.56 and 0.85 plus the delay.
			float plant = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(delay, .13f + delay, phase)) * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.56f + delay, .85f + delay, phase)));
			Vector3 grip = gripCenter + right * (side * .27f);
			PlantHand(hands[hand], grip, forward, right * side, side, plant);
			// For the local player, the first-person arm chain gets the same plant. Its three
			// transforms are not in orderedBones, so they are remembered here for RestoreFrame to
			// undo. The step is skipped when the view wrist is the model wrist itself.
			if (viewHands != null && Player == GymPlugin.LocalPlayer && viewHands[hand].Wrist is { } viewWrist && viewWrist && viewWrist != hands[hand].Wrist)
			{
				Remember(viewWrist.parent.parent);
				Remember(viewWrist.parent);
				Remember(viewWrist);
				PlantHand(viewHands[hand], grip, forward, right * side, side, plant);
			}
			// Feet are lifted by raised: the left foot 0.54 up and 0.36 forward, the right foot
			// 0.27 and 0.15.
			if (bones.TryGetValue("foot." + Sides[hand], out Transform? foot))
				SolveLimb(foot, foot.position + (Vector3.up * (hand == 0 ? .54f : .27f) + forward * (hand == 0 ? .36f : .15f)) * raised, forward);
		}
	}

	/// <summary>
	/// Turns the wrist so the palm faces forward with its normal toward side*up, then solves the
	/// arm so the palm center, not the wrist, reaches a target blended from its current spot toward
	/// contact. Nothing happens at zero blend or without a wrist.
	/// </summary>
	private static void PlantHand(HandBones hand, Vector3 contact, Vector3 forward, Vector3 outward, int side, float blend)
	{
		if (!hand.Wrist || blend <= 0) return;
		Transform wrist = hand.Wrist;
		Vector3 localPalm = Vector3.zero;
		if (hand.PalmFrame(out Vector3 currentCenter, out Vector3 currentFacing, out Vector3 currentNormal) && currentNormal.sqrMagnitude > .5f)
		{
			// Palm center in wrist space. Subtracting its world offset turns a palm target into a
			// wrist target.
			localPalm = wrist.InverseTransformPoint(currentCenter);
			// Rotation that carries the current palm frame onto the wanted one, applied to the
			// wrist's world rotation.
			Quaternion pitch = Quaternion.LookRotation(forward, Vector3.up * side) * Quaternion.Inverse(Quaternion.LookRotation(currentFacing, currentNormal)) * wrist.rotation;
			wrist.rotation = Quaternion.Slerp(wrist.rotation, pitch, blend);
		}
		Vector3 target = Vector3.Lerp(wrist.TransformPoint(localPalm), contact, blend);
		Vector3 bend = outward - forward * .4f;
		SolveLimb(wrist, target - wrist.TransformVector(localPalm), bend);
		Vector3 error = target - wrist.TransformPoint(localPalm);
		// If the palm is still more than 1 cm short (squared 1e-4), the shoulder-level bone is
		// moved up to 0.1*blend toward the miss, and the arm is solved again.
		if (error.sqrMagnitude > 1e-4f && wrist.parent && wrist.parent.parent)
		{
			wrist.parent.parent.position += Vector3.ClampMagnitude(error, .1f * blend);
			SolveLimb(wrist, target - wrist.TransformVector(localPalm), bend);
		}
	}

	/// <summary>
	/// Moves both arms into the player's chosen pose around the head, leans the chest, turns the
	/// palms up and curls the fingers, all scaled by blend.
	/// </summary>
	private void FlexPose(float blend)
	{
		if (!bones.TryGetValue("spine.004", out Transform? head)) return;
		int pose = GymPlugin.Instance.Powers.PoseOf(Player.actualClientId);
		if (!GymRules.ValidStation(pose)) return;
		if (bones.TryGetValue("spine.002", out Transform? chest))
			chest.rotation = Quaternion.AngleAxis(PoseLean[pose] * blend, Player.transform.right) * chest.rotation;
		foreach (HandBones hand in hands)
			if (hand.Wrist is { } wrist && wrist)
			{
				int side = PoseSide(hand.Side, Player.transform);
				Vector3 right = Player.transform.right * side, up = Player.transform.up, forward = Player.transform.forward;
				if (hand.PalmFrame(out Vector3 center, out Vector3 palmFacing, out Vector3 palmNormal) && palmNormal.sqrMagnitude > .5f)
				{
					// Wanted palm frame: facing up, with its normal toward the player's back.
					Quaternion palmPitch = Quaternion.LookRotation(up, -forward) * Quaternion.Inverse(Quaternion.LookRotation(palmFacing, palmNormal)) * wrist.rotation;
					wrist.rotation = Quaternion.Slerp(wrist.rotation, palmPitch, blend);
				}
				Vector3 poseHand = side < 0 ? PoseLeft[pose] : PoseRight[pose];
				Vector3 contact = head.position + right * poseHand.x + up * poseHand.y + forward * poseHand.z;
				// The pole points outward, slightly down and back, so elbows bend away from the
				// body.
				SolveLimb(wrist, Vector3.Lerp(wrist.position, contact, blend), right - up * .35f - forward * .08f);
				for (int j = 0; j < hand.Fingers.Length; j++)
				{
					// At full blend the thumb joints curl 35 and 45 degrees and the other fingers
					// 65 and 80, about the player's right*side in each joint's local frame.
					if (hand.Fingers[j]) hand.Fingers[j]!.localRotation *= Quaternion.AngleAxis((j == 0 ? 35 : 65) * blend, hand.Fingers[j]!.InverseTransformDirection(Player.transform.right * side));
					if (hand.Tips[j]) hand.Tips[j]!.localRotation *= Quaternion.AngleAxis((j == 0 ? 45 : 80) * blend, hand.Tips[j]!.InverseTransformDirection(Player.transform.right * side));
				}
			}
	}

	/// <summary>
	/// Returns -1 or +1 from the sign of the hand bone's bind x in player space. When that x is
	/// within 0.01 of zero, or the bone is missing, "L" gives -1 and anything else +1.
	/// </summary>
	private int Side(string side) =>
		bones.TryGetValue("hand." + side, out Transform? hand) && bindCharacter.TryGetValue(hand, out Matrix4x4 matrix) && Mathf.Abs(matrix.GetColumn(3).x) > .01f ? (matrix.GetColumn(3).x < 0 ? -1 : 1) : side == "L" ? -1 : 1;

	/// <summary>
	/// Unlike Side, uses the live upper-arm position relative to the spine, measured along
	/// reference.right. It falls back to Side when either bone is missing.
	/// </summary>
	private int PoseSide(string side, Transform reference) =>
		bones.TryGetValue("arm." + side + "_upper", out Transform? upper) && bones.TryGetValue("spine", out Transform? spine) ? (Vector3.Dot(upper.position - spine.position, reference.right) < 0 ? -1 : 1) : Side(side);

	/// <summary>
	/// Changes proportions by moving and scaling bones. The bone scaling runs only when meshChanged
	/// says the sculpt is not on screen; cosmetics are rescaled every call.
	/// </summary>
	private void ApplyBuild(GymPhysique shape, float progress, bool meshChanged, bool grounded)
	{
		// Scales x and z by 1 + progress*girth*0.45 and leaves y alone. Example: girth 1 at
		// progress 0.5 gives 1.225.
		void Widen(string name, float girth)
		{
			if (!bones.TryGetValue(name, out Transform? bone)) return;
			float width = 1 + progress * girth * .45f;
			bone.localScale = Vector3.Scale(bone.localScale, new Vector3(width, 1, width));
		}
		bones.TryGetValue("arm.L_upper", out Transform? left);
		bones.TryGetValue("arm.R_upper", out Transform? right);
		if (left && right)
		{
			// Each shoulder moves outward by half of Shoulders*progress of the shoulder span.
			// Example: span 0.4, Shoulders 0.2, progress 1 moves each by 0.04.
			Vector3 pull = (right.position - left.position) * (.5f * shape.Shoulders * progress);
			left.position -= pull;
			right.position += pull;
		}
		if (shape.LegLength != 0 && bones.TryGetValue("foot.L", out Transform? leftFoot) && bones.TryGetValue("foot.R", out Transform? rightFoot))
		{
			// The lowest foot height is read before the feet and shins are lengthened so the hips
			// can be raised by exactly the drop.
			float contact = Mathf.Min(leftFoot.position.y, rightFoot.position.y);
			float longer = 1 + progress * shape.LegLength;
			leftFoot.localPosition *= longer;
			rightFoot.localPosition *= longer;
			leftFoot.parent.localPosition *= longer;
			rightFoot.parent.localPosition *= longer;
			if (grounded && bones.TryGetValue("spine", out Transform? hips)) hips.position += Vector3.up * (contact - Mathf.Min(leftFoot.position.y, rightFoot.position.y));
		}
		// Bone scaling stands in for the sculpt only when another mesh replaced ours.
		if (meshChanged)
		{
			foreach (string side in Sides)
			{
				Widen("arm." + side + "_upper", shape.Arm);
				Widen("arm." + side + "_lower", shape.Forearm);
				Widen("thigh." + side, shape.Thigh);
				Widen("shin." + side, shape.Calf);
			}
			if (bones.TryGetValue("spine.002", out Transform? chest))
			{
				Vector3 width = new(1 + progress * shape.Chest * .55f, 1, 1 + progress * shape.Depth * .55f);
				chest.localScale = Vector3.Scale(chest.localScale, width);
				// The head is scaled by the inverse width so it does not inherit the chest's
				// widening.
				if (bones.TryGetValue("spine.004", out Transform? head)) head.localScale = Vector3.Scale(head.localScale, new Vector3(1 / width.x, 1, 1 / width.z));
			}

		}
		foreach (Transform cosmetic in cosmetics)
		{
			if (!cosmetic) continue;
			// Walks up to the nearest ancestor that is a skeleton bone or the player root; a
			// cosmetic with no such ancestor is skipped. ContainsValue scans the whole bone map at
			// each step.
			Transform? owner = cosmetic.parent;
			while (owner && !bones.ContainsValue(owner) && owner != Player.transform) owner = owner.parent;
			if (!owner) continue;
			string name = owner.name;
			// Spine cosmetics other than the head bone are scaled and moved outward, using chest
			// and depth on spine.002 and spine.003 and waist elsewhere. Forearm, hand and shin
			// cosmetics get a uniform scale.
			if (name.StartsWith("spine", StringComparison.Ordinal) && name != "spine.004")
			{
				bool upper = name == "spine.002" || name == "spine.003";
				Vector3 width = new(1 + (upper ? shape.Chest : shape.Waist) * progress, 1, 1 + (upper ? shape.Depth : shape.Waist) * progress);
				cosmetic.localScale = Vector3.Scale(cosmetic.localScale, width);
				cosmetic.localPosition = Vector3.Scale(cosmetic.localPosition, width);
			}
			else if (name.Contains("_lower") || name.StartsWith("hand", StringComparison.Ordinal) || name.StartsWith("shin", StringComparison.Ordinal))
				cosmetic.localScale *= 1 + (name.StartsWith("shin", StringComparison.Ordinal) ? shape.Calf : shape.Forearm) * .6f * progress;
		}
	}

	/// <summary>
	/// Builds one mesh per level from a readable source by adding a fraction of physique offsets to
	/// each vertex. Returns null for a missing or unreadable mesh, or when the per-vertex weight
	/// counts do not match the vertices.
	/// </summary>
	private static Mesh[]? SculptLevels(Mesh source, SkinnedMeshRenderer renderer, GymPerk shape)
	{
		if (!source || !source.isReadable) return null;
		Vector3[] vertices = source.vertices;
		Matrix4x4[] binds = source.bindposes;
		BoneWeight[] weights = source.boneWeights;
		// When the four-weight array does not cover every vertex, it is rebuilt from the full
		// influence list, keeping each vertex's four heaviest weights renormalized. Example:
		// .5,.3,.1,.05,.05 keeps the first four, which sum to .95, giving about
		// .526,.316,.105,.053.
		if (weights.Length != vertices.Length)
		{
			NativeArray<byte> counts = source.GetBonesPerVertex();
			NativeArray<BoneWeight1> allWeights = source.GetAllBoneWeights();
			if (counts.Length != vertices.Length) return null;
			weights = new BoneWeight[vertices.Length];
			int cursor = 0;
			for (int vertex = 0; vertex < vertices.Length; vertex++)
			{
				List<BoneWeight1> influences = new(); 
				// cursor walks the flat influence array in vertex order, taking counts[vertex]
				// entries each time.
				for (int i = 0; i < counts[vertex]; i++) influences.Add(allWeights[cursor++]);
				influences.Sort((a, b) => b.weight.CompareTo(a.weight));
				float retained = influences.Take(4).Sum(w => w.weight);
				// A vertex whose kept weights sum to almost nothing keeps a default BoneWeight.
				if (retained < 1e-5f) continue;
				for (int i = 0; i < Math.Min(4, influences.Count); i++)
				{
					BoneWeight1 kept = influences[i];
					float normalized = kept.weight / retained;
					BoneWeight target = weights[vertex];
					if (i == 0) { target.boneIndex0 = kept.boneIndex; target.weight0 = normalized; }
					if (i == 1) { target.boneIndex1 = kept.boneIndex; target.weight1 = normalized; }
					if (i == 2) { target.boneIndex2 = kept.boneIndex; target.weight2 = normalized; }
					if (i == 3) { target.boneIndex3 = kept.boneIndex; target.weight3 = normalized; }
					weights[vertex] = target;
				}
			}
		}
		Vector3[] offsets = GymPhysique.For(shape).Offsets(vertices, weights, binds, renderer.bones);
		Mesh[] levels = new Mesh[GymRules.MaxLevel];
		for (int level = 1; level <= levels.Length; level++)
		{
			Vector3[] current = new Vector3[vertices.Length];
			float amount = level / (float)levels.Length;
			// Offsets grow linearly. Example: with five levels, level 2 adds 0.4 of each offset
			// and the top level adds all of it.
			for (int vertex = 0; vertex < vertices.Length; vertex++) current[vertex] = vertices[vertex] + offsets[vertex] * amount;
			// Each level is a copy of the source with new vertices; normals and bounds are
			// recomputed to match.
			Mesh mesh = UnityEngine.Object.Instantiate(source);
			mesh.name = "CompanyGym_" + shape + "_" + level + "_" + source.name;
			mesh.vertices = current;
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			levels[level - 1] = mesh;
		}
		return levels;
	}

	/// <summary>
	/// Resets to neutral, picks a hip point and hinge for the station, then moves the whole
	/// skeleton there with AlignPose.
	/// </summary>
	private void ExercisePose(GymSession session, GymWorld world, double now)
	{
		int station = session.Station;
		Transform rack = world.Stations[station];
		float cycle = GymWorld.Repetition(session, now);
		foreach (BoneFrame saved in neutral)
			if (saved.Bone)
			{
				saved.Bone.localPosition = saved.Position;
				saved.Bone.localRotation = saved.Rotation;
				saved.Bone.localScale = saved.Scale;
			}
		Quaternion hinge = Quaternion.identity;
		// Hip points are in station-local space through world.Point, and hinges turn about
		// rack.right. Several follow the repetition cycle from 0 to 1. Example: station 1 at cycle
		// 0.5 puts the hip at y 1.025, z -0.175 with a 31 degree hinge.
		Vector3 hip = world.Point(station, new Vector3(0, 1.26f, 0));
		if (station == 0)
		{
			hip = world.Point(station, new Vector3(0, .78f, -.16f));
			hinge = Quaternion.AngleAxis(90, rack.right);
		}
		if (station == 1)
		{
			hip = world.Point(station, new Vector3(0, Mathf.Lerp(.73f, 1.32f, cycle), Mathf.Lerp(-.35f, 0, cycle)));
			hinge = Quaternion.AngleAxis(Mathf.Lerp(62, 0, cycle), rack.right);
		}
		if (station == 2) hip = world.Point(station, new Vector3(0, .72f, -.12f));
		if (station == 4) { hip = world.Point(station, GymWorld.SquatHip(cycle)); hinge = Quaternion.AngleAxis(GymWorld.SquatLean(cycle), rack.right); }
		if (station == 5) { hip = world.Point(station, new Vector3(0, Mathf.Lerp(.96f, 1.62f, cycle), -.62f)); hinge = Quaternion.AngleAxis(Mathf.Lerp(0, -6, cycle), rack.right); }
		if (station == 8) { Vector3 foot = GymMotion.JumpFoot(0, cycle); hip = world.Point(station, foot + Vector3.up * (.98f + .2f * Mathf.Sin(Mathf.PI * cycle))); hinge = Quaternion.AngleAxis(20 - 16 * cycle, rack.right); }
		if (station == 9) { hip = world.Point(station, new Vector3(0, .79f, -.13f - .5f * GymMotion.RowSlide(cycle))); hinge = Quaternion.AngleAxis(27 - 38 * GymMotion.RowPull(cycle), rack.right); }
		if (station == 10) { hip = world.Point(station, new Vector3(0, 1.29f, -.22f)); hinge = Quaternion.AngleAxis(21, rack.right); }
		if (station == 11)
		{
			float angle = GymMotion.PedalAngle(session, now);
			hip = world.Point(station, new Vector3(0, 1.36f - .025f * Mathf.Pow(Mathf.Sin(angle), 2), .045f));
			hinge = Quaternion.AngleAxis(9, rack.right);
		}
		if (station == 6) { hip = world.Point(station, new Vector3(0, 1.38f + .05f * Mathf.Pow(Mathf.Sin(Mathf.PI * 2 * GymMotion.RunCycles(session, now)), 2), 0)); hinge = Quaternion.AngleAxis(10, rack.right); }
		if (station == 7) hip = world.Point(station, new Vector3(-.08f * Stride(session, now), 1.56f, 0));
		// Only station 0 turns the body to face opposite to the rack.
		AlignPose(rack, hip, hinge, station == 0);
	}

	/// <summary>
	/// Resets to neutral and aligns the hip between standing (1.25 high, 0.36 forward) and seated
	/// (0.71, -0.05). The lean is 12*sin(sit*pi), plus 7*sit on the toilet. Example: half-seated
	/// gives 12 degrees; fully seated gives 0, or 7 on the toilet.
	/// </summary>
	private void AlignSeat(Transform seat, float sit, bool toilet)
	{
		foreach (BoneFrame saved in neutral)
			if (saved.Bone)
			{
				saved.Bone.localPosition = saved.Position;
				saved.Bone.localRotation = saved.Rotation;
				saved.Bone.localScale = saved.Scale;
			}
		Vector3 hip = seat.TransformPoint(new Vector3(0, Mathf.Lerp(1.25f, .71f, sit), Mathf.Lerp(.36f, -.05f, sit)));
		Quaternion lean = Quaternion.AngleAxis(12 * Mathf.Sin(sit * Mathf.PI) + (toilet ? 7 * sit : 0), seat.right);
		AlignPose(seat, hip, lean, false);
	}

	/// <summary>
	/// Places feet 0.21 to each side and 0.45 forward and reapplies their aligned rotation. Hands
	/// are set between a raised rest and a lap rest by sit.
	/// </summary>
	private void SeatPose(Transform seat, float sit, bool toilet)
	{
		foreach (string suffix in Sides)
		{
			int side = PoseSide(suffix, seat);
			if (bones.TryGetValue("foot." + suffix, out Transform? foot))
			{
				SolveLimb(foot, seat.TransformPoint(new Vector3(side * .21f, .13f, .45f)), seat.forward);
				if (exerciseFeet.TryGetValue(foot, out Quaternion pose)) foot.rotation = pose;
			}
			if (bones.TryGetValue("hand." + suffix, out Transform? hand))
			{
				Vector3 rest = seat.TransformPoint(new Vector3(side * .23f, Mathf.Lerp(1.06f, toilet ? .84f : .79f, sit), Mathf.Lerp(.46f, .36f, sit)));
				// On the toilet the hand is first turned to face forward and slightly inward. This
				// is skipped when the knuckle frame is degenerate.
				if (toilet && bones.TryGetValue("finger2." + suffix, out Transform? first) && bones.TryGetValue("finger5." + suffix, out Transform? last))
				{
					Vector3 currentFacing = (first.position + last.position) * .5f - hand.position;
					Vector3 knuckles = Vector3.Cross(currentFacing, last.position - first.position);
					if (currentFacing.sqrMagnitude > 1e-5f && knuckles.sqrMagnitude > 1e-6f)
						hand.rotation = Quaternion.LookRotation(seat.forward - side * .23f * seat.right, side * seat.up) * Quaternion.Inverse(Quaternion.LookRotation(currentFacing, knuckles)) * hand.rotation;
				}
				SolveLimb(hand, rest, -seat.up + side * .35f * seat.right);
			}
		}
	}

	/// <summary>
	/// Moves the whole skeleton rigidly. upright turns the pelvis-to-chest line to world up, and
	/// spin turns the flattened summed foot-to-toe direction onto the anchor's facing. The hinge is
	/// applied last. Each bone lands at hip + rotation*(old position - pelvis).
	/// </summary>
	private void AlignPose(Transform seat, Vector3 hip, Quaternion hinge, bool reverse)
	{
		Transform? pelvis = bones.TryGetValue("spine", out Transform? spine) ? spine : orderedBones.FirstOrDefault();
		if (!pelvis) return;
		for (int i = 0; i < orderedBones.Length; i++)
		{
			posePositions[i] = orderedBones[i].position;
			poseRotations[i] = orderedBones[i].rotation;
		}
		Vector3 center = pelvis.position;
		Vector3 toes = Vector3.zero;
		// Feet without both a toe and a foot bone add nothing; if no direction remains, spin stays
		// identity.
		foreach (string side in Sides)
			if (bones.TryGetValue("toe." + side, out Transform? toe) && bones.TryGetValue("foot." + side, out Transform? ankle))
				toes += toe.position - ankle.position;
		Quaternion upright = Quaternion.identity;
		if (bones.TryGetValue("spine.003", out Transform? chest))
			upright = Quaternion.FromToRotation(chest.position - pelvis.position, Vector3.up);
		toes = Vector3.ProjectOnPlane(upright * toes, Vector3.up).normalized;
		Quaternion facing = reverse ? seat.rotation * Quaternion.Euler(0, 180, 0) : seat.rotation;
		// After normalizing, toes has length 1 or 0, so the 0.5 test only separates a real
		// direction from none.
		Quaternion spin = toes.sqrMagnitude > .5f ? facing * Quaternion.Inverse(Quaternion.LookRotation(toes)) : Quaternion.identity;
		Quaternion rotation = hinge * spin * upright;
		exerciseFeet.Clear();
		for (int i = 0; i < orderedBones.Length; i++)
		{
			Transform bone = orderedBones[i];
			// Parents come first in orderedBones, so each child's world pose is written after its
			// parent has moved, and the final placement holds.
			bone.SetPositionAndRotation(hip + rotation * (posePositions[i] - center), rotation * poseRotations[i]);
			// The foot rotation is stored without the hinge so feet can be set back to it after
			// IK.
			if (bone.name.StartsWith("foot.", StringComparison.Ordinal)) exerciseFeet[bone] = spin * upright * poseRotations[i];
		}
	}

	/// <summary>
	/// Sine of the balance cycle for stations 6 and above while working and started; otherwise 0.
	/// </summary>
	private static float Stride(GymSession session, double now) =>
		session.Station >= 6 && !session.Resting && now > session.Started ? Mathf.Sin(GymMotion.BalanceCycles(session, now) * Mathf.PI * 2) : 0;

	/// <summary>
	/// Solves each foot onto a station-specific contact and reapplies its aligned rotation.
	/// FootError becomes the largest remaining foot miss; it stays 0 if neither foot bone exists.
	/// </summary>
	private void FinishLegs(GymSession session, GymWorld world, double now)
	{
		int station = session.Station;
		Transform rack = world.Stations[station];
		FootError = 0;
		foreach (string suffix in Sides)
		{
			int side = PoseSide(suffix, rack);
			if (!bones.TryGetValue("foot." + suffix, out Transform? foot)) continue;
			Vector3 contact = world.Point(station, new Vector3(side * (station == 5 ? .14f : station == 4 ? .3f : .23f), station == 1 ? .19f : .13f, station == 2 ? .4f : station == 0 ? -.55f : .06f));
			if (station == 5 && bones.TryGetValue("spine", out Transform? dipHips))
				contact = dipHips.position + rack.right * (side * .14f) - rack.forward * .32f - Vector3.up * .72f;
			float gait = side * Stride(session, now);
			if (station == 6) contact = world.Point(station, GymMotion.RunFoot(side, GymMotion.RunCycles(session, now)));
			if (station == 7) contact = world.Point(station, new Vector3(side * .12f, .51f + .32f * Mathf.Max(0, gait), .13f * Mathf.Max(0, gait)));
			if (station == 8) contact = world.Point(station, GymMotion.JumpFoot(side, GymWorld.Repetition(session, now)));
			if (station == 9) contact = world.Point(station, new Vector3(side * .22f, .4f, .48f));
			if (station == 10 || station == 11) contact = world.Point(station, GymMotion.PedalFoot(station, side, GymMotion.PedalAngle(session, now)));
			Vector3 pole = station == 0 ? -rack.forward : rack.forward;
			if (station == 4) pole += rack.right * (side * .25f);
			SolveLimb(foot, contact, pole);
			if (exerciseFeet.TryGetValue(foot, out Quaternion toes))
				foot.rotation = (station == 5 ? Quaternion.AngleAxis(25, rack.right) : station == 4 ? Quaternion.AngleAxis(side * 10, rack.up) : Quaternion.identity) * toes;
			FootError = Mathf.Max(FootError, Vector3.Distance(foot.position, contact));
		}
	}

	/// <summary>
	/// Turns each palm into a station-specific frame, solves the arm so the palm reaches
	/// HandTarget, curls the fingers, and stores the largest palm miss in GripError.
	/// </summary>
	private void FinishHands(GymSession session, GymWorld world, double now)
	{
		int station = session.Station;
		float cycle = GymWorld.Repetition(session, now);
		Transform rack = world.Stations[station];
		float error = 0;
		foreach (HandBones hand in hands)
			if (hand.Wrist is { } wrist && wrist)
			{
				int side = PoseSide(hand.Side, rack);
				Vector3 localPalm = Vector3.zero;
				if (hand.PalmFrame(out Vector3 currentCenter, out Vector3 palmFacing, out Vector3 palmNormal))
				{
					// The palm offset is cut to 72% of the distance to the knuckle center.
					localPalm = wrist.InverseTransformPoint(currentCenter) * .72f;
					Vector3 worldFacing = rack.forward, worldNormal = rack.up;
					if (station == 1 || station == 4) { worldFacing = -rack.up; worldNormal = rack.forward; }
					if (station == 2) { worldFacing = rack.right * side; worldNormal = rack.up; }
					if (station == 3) { Quaternion bars = Quaternion.AngleAxis(-cycle * 90, rack.right); worldFacing = bars * -rack.up; worldNormal = bars * rack.forward; }
					if (station == 5) { worldFacing = rack.up; worldNormal = rack.forward; }
					if (station == 10 || station == 11)
					{
						worldFacing = rack.forward;
						Vector3 bikeUp = station == 10 ? -rack.up : -side * rack.right;
						worldNormal = -bikeUp * side;
					}
					// The palm is turned only when both the frame vectors are usable.
					if (palmNormal.sqrMagnitude > .5f && palmFacing.sqrMagnitude > .5f)
						wrist.rotation = Quaternion.LookRotation(worldFacing, worldNormal) * Quaternion.Inverse(Quaternion.LookRotation(palmFacing, palmNormal)) * wrist.rotation;
				}
				Vector3 target = world.Point(station, HandTarget(session, side, now));
				Vector3 bend = rack.TransformDirection(new Vector3(side * .7f, -.4f, station == 0 ? -.5f : .3f));
				if (station == 3) bend = rack.TransformDirection(new Vector3(side * .1f, -1, 0));
				if (station == 4) bend = rack.TransformDirection(new Vector3(side * .2f, -1, -.2f));
				if (station == 5) bend = rack.TransformDirection(new Vector3(side * .25f, -1, .15f));
				if (station == 10 || station == 11)
				{
					bend = rack.TransformDirection(new Vector3(side * .24f, -.74f, -.72f));
					target += (station == 10 ? rack.up : side * rack.right) * .036f;
				}
				// Two passes: the first solve moves the arm, and whatever palm miss remains is
				// added to the target for a second solve.
				Vector3 desired = target - wrist.TransformVector(localPalm);
				SolveLimb(wrist, desired, bend);
				desired += target - wrist.TransformPoint(localPalm);
				SolveLimb(wrist, desired, bend);
				error = Mathf.Max(error, Vector3.Distance(wrist.TransformPoint(localPalm), target));
				// Stations 6, 7 and 8 leave the fingers open. Stations 10 and 11 curl in a plane
				// across the grip and aim the thumb near the target. The rest curl about a station
				// axis.
				if (station is not (6 or 7 or 8))
				{
					Vector3 across = station == 11 ? rack.up : station == 2 ? rack.forward : rack.right;
					if (station == 10 || station == 11)
					{
						Vector3 backward = station == 10 ? -rack.up : -side * rack.right;
						Vector3 fingerPlane = Vector3.Cross(rack.forward, backward).normalized;
						for (int finger = 0; finger < hand.Fingers.Length; finger++)
						{
							Transform? joint = hand.Fingers[finger];
							if (!joint) continue;
							if (finger == 0)
							{
								if (joint.childCount > 0)
								{
									Vector3 currentBone = joint.GetChild(0).position - joint.position;
									Vector3 aim = target + backward * .032f - rack.forward * .028f - joint.position;
									if (currentBone.sqrMagnitude > 1e-6f && aim.sqrMagnitude > 1e-6f)
										joint.rotation = Quaternion.FromToRotation(currentBone, aim) * joint.rotation;
								}
							}
							else
							{
								joint.rotation = Quaternion.AngleAxis(56, fingerPlane) * joint.rotation;
								Transform? tip = hand.Tips[finger];
								if (tip) tip.rotation = Quaternion.AngleAxis(68, fingerPlane) * tip.rotation;
							}
						}
					}
					else
						for (int finger = 0; finger < hand.Fingers.Length; finger++)
						{
							if (hand.Fingers[finger]) hand.Fingers[finger]!.localRotation *= Quaternion.AngleAxis(finger == 0 ? 35 : 65, hand.Fingers[finger]!.InverseTransformDirection(across));
							if (hand.Tips[finger]) hand.Tips[finger]!.localRotation *= Quaternion.AngleAxis(finger == 0 ? 45 : 80, hand.Tips[finger]!.InverseTransformDirection(across));
						}
				}
			}
		GripError = error;
	}

	/// <summary>
	/// Returns a station-local hand point for the given side at time now; world.Point turns it into
	/// world space.
	/// </summary>
	internal static Vector3 HandTarget(GymSession session, int side, double now)
	{
		float gait = side * Stride(session, now);
		float phase = GymWorld.Repetition(session, now);
		if (session.Station == 8) return GymMotion.JumpFoot(side, phase) + new Vector3(side * .11f, 1.28f + .15f * Mathf.Sin(Mathf.PI * phase), .18f);
		if (session.Station == 9) return GymMotion.RowHandle(phase) + Vector3.right * (side * .31f);
		if (session.Station == 10) return GymMotion.BikeGrip(side);
		if (session.Station == 11) return GymMotion.EllipticalGrip(side, GymMotion.PedalAngle(session, now));
		if (session.Station == 6)
		{
			// Station 6 scales the foot's forward offset by 1/0.36. Each unit lowers the hand 0.08
			// and moves it back 0.26.
			float runStride = GymMotion.RunFoot(side, GymMotion.RunCycles(session, now)).z / .36f;
			return new Vector3(side * .34f, 1.56f - .08f * runStride, .22f - .26f * runStride);
		}
		if (session.Station == 7) return new Vector3(side * .83f, 1.86f - .14f * gait, .06f);
		return GymWorld.Grip(session.Station, side, GymWorld.Repetition(session, now));
	}

	/// <summary>
	/// Two-bone IK on end's parent and grandparent. The reach is clamped between
	/// |upper-lower|+0.001 and upper+lower-0.001 so a triangle exists. along is the law-of-cosines
	/// distance from root to the elbow's foot. Example: upper 0.3, lower 0.3, target 0.4 away gives
	/// along 0.2 and an elbow 0.224 toward the pole.
	/// </summary>
	private static void SolveLimb(Transform end, Vector3 target, Vector3 bend)
	{
		Transform? middle = end.parent, root = middle ? middle.parent : null;
		if (!root) return;
		Vector3 upper = middle!.position - root.position, lower = end.position - middle.position;
		float upperLength = upper.magnitude, lowerLength = lower.magnitude;
		if (upperLength < .001f || lowerLength < .001f) return;
		Vector3 direction = (target - root.position).normalized;
		Vector3 pole = Vector3.ProjectOnPlane(bend, direction).normalized;
		// When bend is parallel to the reach direction it has no usable part, so world forward
		// projected on the plane is used instead.
		if (pole.sqrMagnitude < .5f) pole = Vector3.ProjectOnPlane(Vector3.forward, direction).normalized;
		float reach = Mathf.Clamp(Vector3.Distance(target, root.position), Mathf.Abs(upperLength - lowerLength) + .001f, upperLength + lowerLength - .001f);
		float along = (upperLength * upperLength + reach * reach - lowerLength * lowerLength) / (2 * reach);
		Vector3 elbow = root.position + direction * along + pole * Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));
		Quaternion endRotation = end.rotation;
		root.rotation = Quaternion.FromToRotation(upper, elbow - root.position) * root.rotation;
		middle.rotation = Quaternion.FromToRotation(end.position - middle.position, root.position + direction * reach - middle.position) * middle.rotation;
		// The end keeps the world rotation its callers set before solving, which the palm offsets
		// depend on.
		end.rotation = endRotation;
	}

	/// <summary>
	/// t is seconds since washing began. Each Phase pair ramps a motion in and out: reach to the
	/// spout, rinse, and two taps on the handle used by the +1 hand only. scrub oscillates while
	/// rinsing.
	/// </summary>
	private void WashHands(GymWorld world, float t)
	{
		Transform spot = world.Anchor((int)Facility.Washbasin);
		float reach = Phase(t, .06f, .85f) * (1 - Phase(t, 3.72f, 4.43f));
		float rinse = Phase(t, .88f, 1.22f) * (1 - Phase(t, 2.8f, 3.18f));
		float tap = Phase(t, .01f, .42f) * (1 - Phase(t, .64f, .95f)) + Phase(t, 3.25f, 3.62f) * (1 - Phase(t, 3.89f, 4.38f));
		float scrub = Mathf.Sin((t - 1) * 13) * rinse;
		Vector3 spout = world.Spout - spot.up * .105f;
		foreach (string suffix in Sides)
		{
			int side = PoseSide(suffix, spot);
			if (bones.TryGetValue("foot." + suffix, out Transform? foot))
			{
				SolveLimb(foot, spot.TransformPoint(new Vector3(side * .18f, .13f, side * .045f)), spot.forward);
				if (exerciseFeet.TryGetValue(foot, out Quaternion toes)) foot.rotation = toes;
			}
			if (!bones.TryGetValue("hand." + suffix, out Transform? hand)) continue;
			Vector3 rest = spot.TransformPoint(new Vector3(side * .31f, 1.09f, .21f));
			// Hands sit 0.041 to each side of the spout, closing to 0.024 while rinsing, and scrub
			// back and forth.
			Vector3 underSpout = spout + side * (spot.right * Mathf.Lerp(.041f, .024f, rinse) + spot.forward * (.054f * scrub) + spot.up * (.018f * scrub));
			float onTap = side > 0 ? tap : 0;
			// Blends the hand from rest to the spout by reach, then toward the tap handle by
			// onTap.
			Vector3 contact = Vector3.Lerp(Vector3.Lerp(rest, underSpout, reach), world.TapHandle + spot.up * .022f, onTap);
			Vector3 localPalm = Vector3.zero;
			if (bones.TryGetValue("finger2." + suffix, out Transform? first) && bones.TryGetValue("finger5." + suffix, out Transform? last))
			{
				Vector3 currentCenter = (first.position + last.position) * .5f;
				Vector3 currentFacing = currentCenter - hand.position;
				Vector3 knuckles = Vector3.Cross(currentFacing, last.position - first.position);
				localPalm = hand.InverseTransformPoint(currentCenter) * .8f;
				if (knuckles.sqrMagnitude > 1e-8f)
				{
					Vector3 facing = (spot.forward - spot.right * side * .26f - spot.up * .12f).normalized;
					// The palm normal is rolled 35 degrees when not rinsing and by 10*scrub while
					// rinsing, then blended toward up*side while on the tap.
					Vector3 normal = Quaternion.AngleAxis(10 * scrub + 35 * (1 - rinse), spot.forward) * spot.right;
					normal = Vector3.Lerp(normal, spot.up * side, onTap);
					hand.rotation = Quaternion.LookRotation(facing, normal) * Quaternion.Inverse(Quaternion.LookRotation(currentFacing, knuckles)) * hand.rotation;
				}
			}
			SolveLimb(hand, contact - hand.TransformVector(localPalm), spot.right * side * .68f - spot.up * .6f - spot.forward * .2f);
		}
	}

	/// <summary>
	/// time is seconds since drinking began. The cup goes from tray to mouth (0.27 to 0.78), tilts,
	/// comes back to a table grip (1.02 to 1.22), and is set down until about 1.64.
	/// </summary>
	private void DrinkCoffee(GymWorld world, float time)
	{
		Transform spot = world.Anchor((int)Facility.Coffee);
		// The drinking hand is whichever lies on the -1 side relative to the spot; the other hand
		// is held at a fixed point.
		string suffix = PoseSide("L", spot) < 0 ? "L" : "R";
		if (!bones.TryGetValue("hand." + suffix, out Transform? hand)) return;
		string idleSuffix = suffix == "L" ? "R" : "L";
		// The idle hand rests at a fixed point and both feet stand 0.19 to each side.
		if (bones.TryGetValue("hand." + idleSuffix, out Transform? idle))
			SolveLimb(idle, spot.TransformPoint(new Vector3(.34f, 1.06f, .12f)), -spot.up + spot.right * .32f);
		foreach (string side in Sides)
			if (bones.TryGetValue("foot." + side, out Transform? foot))
				SolveLimb(foot, spot.TransformPoint(new Vector3(PoseSide(side, spot) * .19f, .13f, .03f)), spot.forward);
		float reach = Phase(time, 0, .27f), lift = Phase(time, .27f, .78f);
		float settle = Phase(time, .70f, .95f), give = Phase(time, 1.02f, 1.22f);
		float setDown = Phase(time, 1.22f, 1.63f), tilt = settle * (1 - give);
		if (bones.TryGetValue("spine.004", out Transform? head))
			head.rotation = Quaternion.AngleAxis(-9 * tilt, spot.right) * head.rotation;
		// Mouth point just ahead of the head; the cup is placed so that its rotated offset meets
		// this point.
		Vector3 mouth = Helmet.position + spot.forward * .174f + spot.up * .025f - spot.right * .035f;
		Quaternion raisedCup = spot.rotation * Quaternion.Euler(-57 * tilt, 0, 0);
		Vector3 mouthToCup = raisedCup * new Vector3(0, .15f, -.057f);
		Vector3 cupAtMouth = mouth - mouthToCup;
		Vector3 tableGrip = spot.TransformPoint(new Vector3(-.26f, 1.13f, .31f));
		// Blends tray to mouth by lift, then that result to the table grip by give.
		Vector3 grasped = Vector3.Lerp(Vector3.Lerp(world.CupOnTray, cupAtMouth, lift), tableGrip, give);
		Vector3 handGrip = grasped + raisedCup * new Vector3(-.1f, .082f, 0);
		Vector3 localPalm = Vector3.zero;
		if (bones.TryGetValue("finger2." + suffix, out Transform? first) && bones.TryGetValue("finger5." + suffix, out Transform? last))
		{
			Vector3 currentCenter = (first.position + last.position) * .5f;
			localPalm = hand.InverseTransformPoint(currentCenter) * .78f;
			Vector3 currentFacing = currentCenter - hand.position;
			Vector3 knuckles = Vector3.Cross(currentFacing, last.position - first.position);
			if (knuckles.sqrMagnitude > 1e-8f)
			{
				Quaternion roll = Quaternion.LookRotation(raisedCup * Vector3.forward, raisedCup * Vector3.right) * Quaternion.Inverse(Quaternion.LookRotation(currentFacing, knuckles)) * hand.rotation;
				hand.rotation = Quaternion.Slerp(hand.rotation, roll, reach * (1 - setDown));
			}
		}
		float hold = reach * (1 - setDown);
		// The hand moves from where it is toward the cup grip by hold, which is full between reach
		// and setDown.
		SolveLimb(hand, Vector3.Lerp(hand.position, handGrip - hand.TransformVector(localPalm), hold), -spot.up - spot.right * .65f);
		// Between lift-off and set-down the cup follows the palm's actual position, so a short
		// reach does not leave the cup floating away from the hand.
		if (time >= .27f && time < 1.22f)
			grasped = hand.TransformPoint(localPalm) - raisedCup * new Vector3(-.1f, .082f, 0);
		for (int finger = 2; finger <= 5; finger++)
		{
			if (bones.TryGetValue("finger" + finger + "." + suffix, out Transform? root))
				root.rotation = Quaternion.AngleAxis(46 * hold, spot.up) * root.rotation;
			if (bones.TryGetValue("finger" + finger + "." + suffix + ".001", out Transform? tip))
				tip.rotation = Quaternion.AngleAxis(38 * hold, spot.up) * tip.rotation;
		}
		// After 1.22 s the cup travels from the table grip to its rest spot along an arc whose
		// lift 0.99*place*(1-place) peaks at 0.2475 halfway, while it rolls over.
		if (time > 1.22f)
		{
			float place = Mathf.InverseLerp(1.22f, 1.64f, time);
			grasped = Vector3.Lerp(tableGrip, spot.TransformPoint(new Vector3(.21f, .065f, .25f)), place);
			grasped += spot.up * (.99f * place * (1 - place));
			raisedCup *= Quaternion.Euler(23 * place, 0, -101 * place);
		}
		// The cup is not in the remembered frame, so RestoreFrame leaves it where it was put.
		world.Cup.SetPositionAndRotation(grasped, raisedCup);
	}

	/// <summary>
	/// Smoothstep from 0 at start to 1 at end, clamped outside that range; halfway gives 0.5.
	/// </summary>
	private static float Phase(float time, float start, float end) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(start, end, time));

	/// <summary>
	/// Bounds are restored only on renderers that still hold one of our meshes. A renderer showing
	/// someone else's mesh keeps it.
	/// </summary>
	public void Dispose()
	{
		RestoreFrame();
		foreach (Skin skin in skins)
		{
			RestoreRenderFlags(skin);
			if (skin.Renderer && skin.Muscles != null && Array.IndexOf(skin.Muscles, skin.Renderer.sharedMesh) >= 0)
			{
				skin.Renderer.sharedMesh = skin.Original;
				skin.Renderer.localBounds = skin.Bounds;
			}
			if (skin.Muscles != null)
				foreach (Mesh? old in skin.Muscles)
					if (old) UnityEngine.Object.Destroy(old);
		}
		skins.Clear();
	}

	/// <summary>
	/// Does nothing unless flags were overridden and the renderer still exists.
	/// </summary>
	private static void RestoreRenderFlags(Skin skin)
	{
		if (!skin.RenderFlagsApplied || !skin.Renderer) return;
		skin.Renderer.updateWhenOffscreen = skin.OriginalOffscreen;
		skin.Renderer.forceMatrixRecalculationPerRender = skin.OriginalRecalculation;
		skin.RenderFlagsApplied = false;
	}
}
