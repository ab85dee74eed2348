/*
 * Defines the JSON message carried by power events, and Harmony hooks that let Powers take over
 * item drops and melee hits. While HitShovel runs, Current holds a Scope with the swinging player,
 * the shovel and an increasing swing number. The saved value is restored afterwards, so nested or
 * failing swings never leave a stale scope. When Applying is set, player damage RPCs skip Powers
 * and run as normal.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CompanyGym
{
    /// <summary>
    /// Only the public X, Y and Z fields are serialized. Valid rejects NaN and infinite components,
    /// for example in values read back from a message.
    /// </summary>
    struct PowerVector
    {
        public float X, Y, Z;
        internal PowerVector(Vector3 v) { X = v.x; Y = v.y; Z = v.z; }
        [JsonIgnore] internal Vector3 Value => new Vector3(X, Y, Z);
        internal bool Valid => !float.IsNaN(X) && !float.IsNaN(Y) && !float.IsNaN(Z) &&
            !float.IsInfinity(X) && !float.IsInfinity(Y) && !float.IsInfinity(Z);
    }

    sealed class PowerMessage
    {
        public int Kind, Damage, HitId;
        public ulong Actor, Item, Target;
        public uint Sequence;
        public double Time;
        public bool Flag, PlayerTarget; public PowerVector Position, Velocity;
    }

    [HarmonyPatch]
    static class GymPowerPatches
    {
        /// <summary>
        /// ThreadStatic gives each thread its own scope and flag.
        /// </summary>
        [ThreadStatic] internal static Scope Current;
        [ThreadStatic] internal static bool Applying;
        static uint swingSequence;

        internal sealed class Scope
        {
            internal PlayerControllerB Actor;
            internal GrabbableObject Weapon;
            internal uint Sequence;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Discard_performed"), HarmonyPrefix]
        static bool Drop(PlayerControllerB __instance, InputAction.CallbackContext __0) =>
            !(GymPlugin.Instance?.Powers?.BeginDrop(__instance, __0) ?? false);

        [HarmonyPatch(typeof(Shovel), "HitShovel"), HarmonyPrefix]
        static void ShovelScope(Shovel __instance, bool __0, out Scope __state)
        {
            __state = Current;
            if (__0) return;
            Current = new Scope
            {
                Actor = AccessTools.Field(typeof(Shovel), "previousPlayerHeldBy").GetValue(__instance)
                    as PlayerControllerB,
                Weapon = __instance, Sequence = ++swingSequence
            };
        }
        /// <summary>
        /// A finalizer runs even when HitShovel throws, so the previous scope is always restored.
        /// </summary>
        [HarmonyPatch(typeof(Shovel), "HitShovel"), HarmonyFinalizer]
        static void EndShovelScope(Scope __state) => Current = __state;

        [HarmonyPatch(typeof(EnemyAI), "HitEnemyOnLocalClient"), HarmonyPrefix]
        static bool EnemyHit(EnemyAI __instance, int __0, Vector3 __1, PlayerControllerB __2,
            bool __3, int __4) =>
            !(GymPlugin.Instance?.Powers?.SendMelee(__instance, null, __0, __1, __3, __4) ?? false);

        /// <summary>
        /// Applying lets damage through without calling SendMelee, which keeps Powers from
        /// intercepting its own re-issued hit.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayerFromOtherClientServerRpc)), HarmonyPrefix]
        static bool PlayerHit(PlayerControllerB __instance, int __0, Vector3 __1, int __2) =>
            Applying || !(GymPlugin.Instance?.Powers?.SendMelee(null, __instance, __0, __1, true, -1) ?? false);
    }
}
