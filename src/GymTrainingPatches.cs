/*
 * Changes how the player controller moves, carries weight, spends stamina, jumps, makes footstep
 * noise, stays underwater and sizes its collider, using the local player's gym perk and level,
 * coffee state and powers. Install hooks one transpiler, ApplyTraining, onto several controller
 * methods and the jump coroutine. That transpiler matches IL patterns by method name and either
 * turns an instruction into a call to a static helper or routes the value just produced through
 * one, with the player always passed as the last argument. Every bonus goes through Rank, which
 * yields zero unless the player has the matching perk. A separate IL manipulator scales footstep
 * playback volume.
 */
using GameNetcodeStuff;
using HarmonyLib;
using MonoMod.Cil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Netcode;
using UnityEngine;
using static System.Reflection.Emit.OpCodes;

namespace CompanyGym;

internal static class GymTrainingPatches
{
    /// <summary>
    /// Stays null unless the optional external type and its method were found in Install;
    /// LocalMaxHealth then falls back to 100.
    /// </summary>
    private static Func<int, int> upgradedHealthCap;

    internal static void Install(Harmony harmony)
    {
        // One transpiler serves every patched method and branches on the original method's name,
        // so these names must match the cases inside ApplyTraining. It is ordered after the listed
        // Harmony ID's patches.
        HarmonyMethod applyTraining = new(typeof(GymTrainingPatches), nameof(ApplyTraining));
        applyTraining.after = ["galtavo.zabkowysklep"];
        foreach (string name in new[] { "Update", "LateUpdate", "PlayFootstepLocal",
            "PlayFootstepServer", "SetFaceUnderwaterFilters" })
        {
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), name), null, null, applyTraining);
        }

        // The sixth argument is Harmony's IL manipulator slot, so AdjustFootstepPlayback receives
        // a MonoMod ILContext rather than an instruction list.
        harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.PlayFootstepSound)),
            null, null, null, null, new HarmonyMethod(typeof(GymTrainingPatches), nameof(AdjustFootstepPlayback)));
        // PlayerJump is a coroutine, so its state machine's MoveNext is patched. There the method
        // name is "MoveNext", so only name-independent cases such as jumpForce apply. That case
        // works because it takes the player from the stack, not from Ldarg_0.
        harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.PlayerJump))),
            null, null, applyTraining);

        // The type is looked up by name at runtime and is null when its assembly is not loaded, so
        // its absence is tolerated.
        Type stimpackType = AccessTools.TypeByName("MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades.Stimpack");
        if (stimpackType != null)
        {
            MethodInfo healthCap = AccessTools.Method(stimpackType, "CheckForAdditionalHealth", new[] { typeof(int) });
            if (healthCap != null) upgradedHealthCap = (Func<int, int>)Delegate.CreateDelegate(typeof(Func<int, int>), healthCap);
        }
    }

    /// <summary>
    /// Returns the level only for a live, controlled player whose single chosen perk equals type;
    /// otherwise 0. Because of this, at most one perk's bonuses are nonzero for a player.
    /// </summary>
    internal static int Rank(PlayerControllerB p, GymPerk type)
    {
        GymPlugin plugin = GymPlugin.Instance;
        return p && p.isPlayerControlled && !p.isPlayerDead && plugin && plugin.PerkOf(p.actualClientId) == type
            ? plugin.LevelOf(p.actualClientId) : 0;
    }
    private static float Bonus(PlayerControllerB player, GymPerk type, int percent) => GymBonus.Part(Rank(player, type), percent);

    /// <summary>
    /// Mathf.Lerp clamps t to 0..1 and pulls weight toward 1. Example: carryWeight 1.5 with bonus
    /// 0.4 gives 1.5 + (1 - 1.5) * 0.4 = 1.3.
    /// </summary>
    internal static float EffortWeight(PlayerControllerB p) => Mathf.Lerp(p.carryWeight, 1f, Bonus(p, GymPerk.Strongman, GymBonus.WeightRelief));

    internal static float Weight(PlayerControllerB p)
    {
        // Adds a penalty proportional to the load above 1, scaled by the agile bonus. Sprinting
        // uses the raw weight and skips the strongman relief.
        float liftEffect = (p.carryWeight - 1f) * Bonus(p, GymPerk.Agile, GymBonus.LoadPenalty);
        return (p.isSprinting ? p.carryWeight : EffortWeight(p)) + liftEffect;
    }

    /// <summary>
    /// The square root makes jump height, which grows with the square of launch speed under
    /// constant gravity, scale by 1 + bonus. Example: bonus 0.21 multiplies force by 1.1.
    /// </summary>
    internal static float JumpForce(PlayerControllerB p) => p.jumpForce * Mathf.Sqrt(1f + Bonus(p, GymPerk.Agile, GymBonus.JumpHeight));

    internal static float SprintCost(float cost, PlayerControllerB p)
    {
        return cost * (1f + Bonus(p, GymPerk.Runner, GymBonus.SprintExpense) - Bonus(p, GymPerk.Distance, GymBonus.StaminaSaving));
    }

    internal static float DiveTime(float original, PlayerControllerB p) => original * (1f + Bonus(p, GymPerk.Distance, GymBonus.UnderwaterTime));

    internal static float Movement(float original, PlayerControllerB p)
    {
        // Sprint speed gets the runner bonus and is doubled while coffee is active. Crouching
        // keeps the original speed; normal walking loses the strongman walk penalty.
        if (p.isSprinting) return original * (1f + Bonus(p, GymPerk.Runner, GymBonus.Sprint)) * (GymPlugin.Instance.HasCoffee(p.actualClientId) ? 2f : 1f);
        return p.isCrouching ? original : original * (1f - Bonus(p, GymPerk.Strongman, GymBonus.WalkPenalty));
    }

    private static float ViewTarget(PlayerControllerB p) => p.targetFOV + (GymPlugin.Instance.HasCoffee(p.actualClientId) ? 12f : 0f);

    internal static float Incline(float speed, float flat, PlayerControllerB p)
    {
        // Only eases uphill slowdown while sprinting: a speed below the flat value moves toward it
        // by the slope-relief fraction.
        return p.isSprinting && speed < flat ? Mathf.Lerp(speed, flat, Bonus(p, GymPerk.Runner, GymBonus.SlopeRelief)) : speed;
    }

    internal static float StepVolume(float original, PlayerControllerB p) => original * (1f - Bonus(p, GymPerk.Agile, GymBonus.QuietSteps));

    internal static float Accelerate(float current, float target, float dt, PlayerControllerB p)
    {
        // With zero delay, t is dt * ln(10), about 2.303 * dt. Example: dt 0.02 gives 0.046. A
        // larger delay shrinks t, so sprintMultiplier approaches its target more slowly.
        return Mathf.Lerp(current, target, dt * Mathf.Log(10f) / (Mathf.Log(10f) + GymBonus.AccelerationDelay(Rank(p, GymPerk.Distance))));
    }

    private static float SprintThreshold(float original, PlayerControllerB p)
    {
        return p.isSprinting && GymPlugin.Instance.Powers.MarchReady(p) ? 0f : original;
    }

    private static float MarchRecovery(float original, PlayerControllerB p) => GymPlugin.Instance.Powers.RecoveryDivisor(original, p);
    private static float MarchGain(float gain, PlayerControllerB p) => GymPlugin.Instance.Powers.MeasureMarchGain(gain, p);
    private static Vector3 SlideVelocity(Vector3 velocity, PlayerControllerB p) => GymPlugin.Instance.Powers.MoveVelocity(p, velocity);

    private static CollisionFlags ControllerMove(CharacterController body, Vector3 motion, PlayerControllerB p)
    {
        GymPowers powers = GymPlugin.Instance.Powers;
        // MantleStep may alter the motion. ReachedLedge runs only after Move has applied it, and
        // only when a mantle occurred.
        bool mantles = powers.MantleStep(p, motion, out Vector3 supported);
        CollisionFlags collision = body.Move(supported);
        if (mantles) powers.ReachedLedge(p);
        return collision;
    }

    private static float BodyHeight(float height, PlayerControllerB p)
    {
        return GymPlugin.Instance.Powers.Sliding(p) ? 1.25f : height;
    }

    private static Vector3 BodyCenter(Vector3 center, PlayerControllerB p)
    {
        if (GymPlugin.Instance.Powers.Sliding(p)) center.y = 0.655f;
        return center;
    }

    private static float EnemyPush(float force, PlayerControllerB p)
    {
        return GymPlugin.Instance.Powers.Sliding(p) ? 0f : force;
    }

    internal static int LocalMaxHealth(PlayerControllerB player)
    {
        if (upgradedHealthCap != null)
        {
            // The external method is called with 100. Null-reference and missing-key exceptions
            // from it are swallowed and 100 is used.
            try { return upgradedHealthCap(100); }
            catch (NullReferenceException) { } catch (KeyNotFoundException) { }
        }
        return 100;
    }

    /// <summary>
    /// Replaces a PlayAudibleNoise call, taking its arguments plus the player, and shrinks both
    /// range and volume by the quiet-steps factor.
    /// </summary>
    private static void FootNoise(RoundManager round, Vector3 at, float range, float volume, int repeats, bool enclosed,
        int noiseId, PlayerControllerB p)
    {
        float scale = StepVolume(1f, p);
        round.PlayAudibleNoise(at, range * scale, volume * scale, repeats, enclosed, noiseId);
    }

    private static MethodInfo Method(string name) => AccessTools.Method(typeof(GymTrainingPatches), name);

    /// <summary>
    /// Two kinds of edit are used. replacement changes the current instruction into a call with the
    /// same stack inputs, which for ldfld means the player reference it consumed. scale emits
    /// Ldarg_0 plus a helper call after the instruction, so the value just pushed passes through
    /// the helper. The boolean flags carry a match forward to a later instruction.
    /// </summary>
    private static IEnumerable<CodeInstruction> ApplyTraining(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        List<CodeInstruction> code = [.. instructions];
        string method = __originalMethod.Name;
        bool applyingSlope = false, readingSprintVelocity = false, readingWalkingRecovery = false;

        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction op = code[i], next = i + 1 < code.Count ? code[i + 1] : null;
            string replacement = null, scale = null;

            if (op.opcode == Ldfld && op.operand is FieldInfo read && read.DeclaringType == typeof(PlayerControllerB))
            {
                switch (read.Name)
                {
                    case nameof(PlayerControllerB.targetFOV) when method == "Update" || method == "LateUpdate":
                        replacement = nameof(ViewTarget);
                        break;
                    // The preceding Ldarg_0 check limits this to this.carryWeight. LateUpdate
                    // reads the strongman-relieved weight; Update reads Weight, which includes the
                    // agile penalty.
                    case nameof(PlayerControllerB.carryWeight) when i > 0 && code[i - 1].opcode == Ldarg_0 && (method == "LateUpdate" || method == "Update"):
                        replacement = method == "LateUpdate" ? nameof(EffortWeight) : nameof(Weight);
                        break;
                    case nameof(PlayerControllerB.jumpForce):
                        replacement = nameof(JumpForce);
                        break;
                    // Only sprintMultiplier reads that feed a multiply or ScaleSprintSpeed are
                    // scaled. The flag then waits for the next Vector3 multiply, which passes
                    // through SlideVelocity.
                    case nameof(PlayerControllerB.sprintMultiplier) when next?.operand is MethodInfo {
                            Name: "op_Multiply" } || code.Skip(i + 1).Take(3).Any(x => x.operand is MethodInfo { Name: "ScaleSprintSpeed" }):
                        scale = nameof(Movement);
                        readingSprintVelocity = true;
                        break;
                }
            }

            if (op.opcode == Ldc_R4 && op.operand is float number)
            {
                // Routes the 0.1 constant loaded right after sprintMeter through SprintThreshold,
                // which yields 0 during a ready march.
                if (method == "Update" && number == 0.1f && i > 0 && code[i - 1].LoadsField(AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.sprintMeter))))
                    scale = nameof(SprintThreshold);
                // Routes the 9 loaded after sprintTime through MarchRecovery, then arms a search
                // for the following multiply-then-add.
                if (method == "LateUpdate" && number == 9f && i > 0 && code[i - 1].LoadsField(AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.sprintTime))))
                {
                    scale = nameof(MarchRecovery);
                    readingWalkingRecovery = true;
                }
            }
            // Inserted before the Add so the product on the stack passes through MarchGain. The
            // Add's labels move to the inserted load so branches still reach it.
            if (readingWalkingRecovery && op.opcode == Add && i > 0 && code[i - 1].opcode == Mul)
            {
                yield return new CodeInstruction(Ldarg_0).MoveLabelsFrom(op);
                yield return new CodeInstruction(Call, Method(nameof(MarchGain)));
                readingWalkingRecovery = false;
            }
            // A division followed within three instructions by a carryWeight load gets its
            // quotient scaled by SprintCost.
            if (method == "LateUpdate" && op.opcode == Div && code.Skip(i + 1).Take(3).Any(x => x.LoadsField(AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.carryWeight)))))
                scale = nameof(SprintCost);
            if (method == "Update" && op.operand is FieldInfo { Name: nameof(PlayerControllerB.pushPlayerForce) })
                scale = nameof(EnemyPush);
            if (readingSprintVelocity && op.operand is MethodInfo { DeclaringType: var vector, Name: "op_Multiply" } && vector == typeof(Vector3))
            {
                scale = nameof(SlideVelocity);
                readingSprintVelocity = false;
            }

            // Matches the Lerp whose result is stored into sprintMultiplier and which has a 2.25
            // constant in the up to six preceding instructions. The call becomes Accelerate with
            // the player appended.
            if (method == "Update" && op.operand is MethodInfo { DeclaringType: var mathFunctions, Name: nameof(Mathf.Lerp) }
                && mathFunctions == typeof(Mathf) && next != null
                && next.StoresField(AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.sprintMultiplier)))
                && code.Skip(Math.Max(0, i - 6)).Take(Math.Min(6, i)).Any(x => x.opcode == Ldc_R4 && (float)x.operand == 2.25f))
            {
                yield return new CodeInstruction(Ldarg_0).MoveLabelsFrom(op);
                replacement = nameof(Accelerate);
            }

            // The first local store after a slopeIntensity load receives the Incline edit below.
            if (method == "Update" && op.LoadsField(AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.slopeIntensity))))
                applyingSlope = true;
            if (applyingSlope && op.IsStloc())
            {
                // The load opcode mirrors the store's form so the same local is read.
                OpCode load = op.opcode == Stloc_0 ? Ldloc_0 : op.opcode == Stloc_1 ? Ldloc_1 : op.opcode == Stloc_2 ? Ldloc_2 :
                    op.opcode == Stloc_3 ? Ldloc_3 : op.opcode == Stloc_S ? Ldloc_S : Ldloc;
                // Before the store, the computed value is on the stack and the local still holds
                // its old value. Incline therefore receives the new value as speed and the old one
                // as flat.
                yield return new CodeInstruction(load, op.operand).MoveLabelsFrom(op);
                yield return new CodeInstruction(Ldarg_0);
                yield return new CodeInstruction(Call, Method(nameof(Incline)));
                applyingSlope = false;
            }
            // Footstep noise calls get the player appended and become FootNoise. Other
            // PlayAudibleNoise calls are left unchanged.
            if (op.operand is MethodInfo { DeclaringType: var rounds, Name: nameof(RoundManager.PlayAudibleNoise) } && rounds == typeof(RoundManager))
            {
                if (method is "PlayFootstepLocal" or "PlayFootstepServer")
                {
                    yield return new CodeInstruction(Ldarg_0).MoveLabelsFrom(op);
                    replacement = nameof(FootNoise);
                }
            }

            // The 12 divisor is multiplied by the distance underwater bonus before the division.
            if (method == "SetFaceUnderwaterFilters" && op.opcode == Ldc_R4 && (float)op.operand == 12f && next?.opcode == Div) scale = nameof(DiveTime);
            // Inserted before the setter so the height or center value passes through BodyHeight
            // or BodyCenter while sliding.
            if (method == "Update" && op.operand is MethodInfo setter && setter.DeclaringType == typeof(CharacterController) && (setter.Name == "set_height" || setter.Name == "set_center"))
            {
                yield return new CodeInstruction(Ldarg_0).MoveLabelsFrom(op);
                yield return new CodeInstruction(Call, Method(setter.Name == "set_height" ? nameof(BodyHeight) : nameof(BodyCenter)));
            }
            // The CharacterController instance becomes ControllerMove's first argument, motion the
            // second, and the player the third.
            if (method == "Update" && op.operand is MethodInfo { DeclaringType: var body, Name: nameof(CharacterController.Move) } && body == typeof(CharacterController))
            {
                yield return new CodeInstruction(Ldarg_0).MoveLabelsFrom(op);
                replacement = nameof(ControllerMove);
            }

            // Mutating op in place keeps its labels and exception blocks attached.
            if (replacement != null) { op.opcode = Call; op.operand = Method(replacement); }
            yield return op;
            if (scale != null) { yield return new CodeInstruction(Ldarg_0); yield return new CodeInstruction(Call, Method(scale)); }
        }
    }

    /// <summary>
    /// Snapshotting with ToArray is needed because emitting changes the instruction list while it
    /// is being walked. AfterLabel retargets labels on each call to the inserted code, so branches
    /// into the call still scale the final float argument, the volume.
    /// </summary>
    private static void AdjustFootstepPlayback(ILContext context)
    {
        MethodInfo playback = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), [typeof(AudioClip), typeof(float)]);
        MethodInfo radio = AccessTools.Method(typeof(WalkieTalkie), nameof(WalkieTalkie.TransmitOneShotAudio), [typeof(AudioSource), typeof(AudioClip), typeof(float)]);
        ILCursor cursor = new(context);
        foreach (Mono.Cecil.Cil.Instruction call in context.Instrs.Where(i => i.MatchCallOrCallvirt(playback) || i.MatchCallOrCallvirt(radio)).ToArray())
        {
            cursor.Goto(call, MoveType.AfterLabel);
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0).Emit(Mono.Cecil.Cil.OpCodes.Call, Method(nameof(StepVolume)));
        }
    }
}
