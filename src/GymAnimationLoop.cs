/*
 * Adds a marker system, carrying a caller-supplied update delegate, as the last child of Unity's
 * PreLateUpdate phase, and removes it again. Ensure copies the current player loop, searches it
 * depth-first for a marker, and inserts and writes the loop back only when none exists. Remove
 * strips markers at every depth and always writes the loop back.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace CompanyGym
{
    // A private PlayerLoop marker appended to the end of PreLateUpdate.
    internal static class GymAnimationLoop
    {
        /// <summary>
        /// Returns true when a marker already exists (its delegate is kept, not replaced) or was
        /// just added; false when no PreLateUpdate node exists, leaving the loop unchanged.
        /// </summary>
        internal static bool Ensure(PlayerLoopSystem.UpdateFunction update)
        {
            PlayerLoopSystem system = PlayerLoop.GetCurrentPlayerLoop();
            if (Contains(system)) return true;
            if (!Insert(ref system, update)) return false;
            PlayerLoop.SetPlayerLoop(system);
            return true;
        }

        private static bool Contains(PlayerLoopSystem system)
        {
            if (system.type == typeof(GymAnimationLoop)) return true;
            if (system.subSystemList != null)
                foreach (PlayerLoopSystem child in system.subSystemList)
                    if (Contains(child)) return true;
            return false;
        }

        private static bool Insert(ref PlayerLoopSystem system, PlayerLoopSystem.UpdateFunction update)
        {
            if (system.type == typeof(PreLateUpdate))
            {
                // A null child list counts as empty, so the marker becomes the only child.
                PlayerLoopSystem[] subs = system.subSystemList ?? Array.Empty<PlayerLoopSystem>();
                Array.Resize(ref subs, subs.Length + 1);
                subs[subs.Length - 1] = new PlayerLoopSystem
                {
                    type = typeof(GymAnimationLoop),
                    updateDelegate = update
                };
                system.subSystemList = subs;
                return true;
            }

            if (system.subSystemList == null) return false;
            for (int index = 0; index < system.subSystemList.Length; index++)
                if (Insert(ref system.subSystemList[index], update))
                    return true;
            return false;
        }

        internal static void Remove()
        {
            PlayerLoopSystem system = PlayerLoop.GetCurrentPlayerLoop();
            RemoveFrom(ref system);
            PlayerLoop.SetPlayerLoop(system);
        }

        private static void RemoveFrom(ref PlayerLoopSystem system)
        {
            if (system.subSystemList == null) return;

            // Compacts in place, e.g. [A, marker, B] gives count 2 and [A, B].
            PlayerLoopSystem[] subs = system.subSystemList;
            int count = 0;
            for (int index = 0; index < subs.Length; index++)
            {
                if (subs[index].type == typeof(GymAnimationLoop)) continue;
                // The struct is copied, cleaned, then stored back at the compacted position.
                PlayerLoopSystem child = subs[index];
                RemoveFrom(ref child);
                subs[count++] = child;
            }
            if (count != subs.Length) Array.Resize(ref subs, count);
            system.subSystemList = subs;
        }
    }
}
