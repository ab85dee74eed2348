/*
 * Harmony hooks that forward the end of day, player deaths, saves and save resets to the plugin.
 * They also take over the quick-menu and chat inputs while the local player is flexing, seated or
 * training. Every hook checks GymPlugin.Instance, so the game behaves normally when the plugin is
 * absent.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CompanyGym
{
    [HarmonyPatch]
    static class GymPatches
    {
        [HarmonyPatch(typeof(StartOfRound), "PassTimeToNextDay"), HarmonyPostfix]
        static void EndDay() => GymPlugin.Instance?.EndWorkDay();

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayerClientRpc)), HarmonyPostfix]
        static void Death(int __0)
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players != null && __0 >= 0 && __0 < players.Length) GymPlugin.Instance?.Death(players[__0]);
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SaveGame"), HarmonyPostfix]
        static void Save() => GymPlugin.Instance?.SaveCampaign();

        [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues"), HarmonyPostfix]
        static void Reset() => GymPlugin.Instance?.ResetCampaign();

        /// <summary>
        /// Any charge is always cancelled first. After that, a single press cancels a flex, else
        /// leaves the seat, else cancels the exercise. Each of these returns false, so the quick
        /// menu only opens when none of them applies.
        /// </summary>
        [HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu"), HarmonyPrefix]
        static bool Menu()
        {
            var plugin = GymPlugin.Instance;
            plugin?.Powers?.CancelCharge();
            if (GymPlugin.LocalPlayer && plugin?.Powers?.Flexing(GymPlugin.LocalPlayer.actualClientId) == true)
            {
                plugin.Powers.CancelFlex();
                return false;
            }
            if (plugin && LocalSeated(plugin)) { plugin.LeaveSeat(); return false; }
            if (GymPlugin.Instance?.LocalTraining != true) return true;
            GymPlugin.Instance.CancelExercise();
            return false;
        }

        static bool LocalSeated(GymPlugin plugin) =>
            GymPlugin.LocalPlayer && plugin.SeatOf(GymPlugin.LocalPlayer.actualClientId) >= 0;

        /// <summary>
        /// Opening chat is suppressed while LocalTraining is true, and the original runs whenever
        /// the plugin is missing.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "EnableChat_performed"), HarmonyPrefix]
        static bool ReserveAnswerInput() => GymPlugin.Instance?.LocalTraining != true;

        [HarmonyPatch(typeof(HUDManager), "SubmitChat_performed"), HarmonyPrefix]
        static bool ReserveAnswerSubmit() => GymPlugin.Instance?.LocalTraining != true;
    }
}
