/*
 * Harmony hooks that pass the local game's jumps, per-frame stamina changes, damage, deaths and
 * enemy trigger contact to the plugin's Powers object. The damage and contact prefixes return
 * false to skip the game's original method when Powers vetoes the event. When the plugin or Powers
 * is null, every event runs as normal.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CompanyGym
{
    [HarmonyPatch]
    static class GymAbilityPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed"), HarmonyPostfix]
        static void Jump(PlayerControllerB __instance, bool ___isJumping)
        {
            // This is a postfix, so isJumping is read after the game handled the input, and only a
            // jump that actually started is reported.
            if (___isJumping)
                GymPlugin.Instance?.Powers?.JumpStarted(__instance);
        }
        /// <summary>
        /// The prefix stores sprintMeter in __state before LateUpdate runs, so the postfix below
        /// receives both the old value and the updated one on the instance.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPrefix]
        static void BeforeStamina(PlayerControllerB __instance, out float __state) => __state = __instance.sprintMeter;

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
        static void AfterStamina(PlayerControllerB __instance, float __state) =>
            GymPlugin.Instance?.Powers?.StaminaUpdated(__instance, __state);

        /// <summary>
        /// Blast damage always goes through; any other hit is skipped only when BlockSlideHit
        /// returns true, and the flag passed says whether the hit deals positive damage.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer)), HarmonyPrefix]
        static bool AllowHit(PlayerControllerB __instance, int damageNumber, CauseOfDeath causeOfDeath) =>
            causeOfDeath == CauseOfDeath.Blast ||
            !(GymPlugin.Instance?.Powers?.BlockSlideHit(__instance, damageNumber > 0) ?? false);

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer)), HarmonyPrefix]
        static bool AllowDeath(PlayerControllerB __instance, CauseOfDeath causeOfDeath) =>
            causeOfDeath == CauseOfDeath.Blast ||
            !(GymPlugin.Instance?.Powers?.BlockSlideHit(__instance, true) ?? false);

        /// <summary>
        /// Enemy trigger contact is skipped for any collider tagged Player whose PlayerControllerB
        /// Powers reports as sliding.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay"), HarmonyPrefix]
        static bool AllowContact(Collider other) =>
            !(other.CompareTag("Player") &&
              (GymPlugin.Instance?.Powers?.Sliding(other.GetComponent<PlayerControllerB>()) ?? false));
    }
}
