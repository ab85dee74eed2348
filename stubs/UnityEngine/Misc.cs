// Stand-in for the Unity engine (UnityEngine): LayerMask with a fixed layer table; Animator (a type only).
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The engine's built-in layers, then from 6 the game's layers the plug-in asks for.
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Player", "Room", "InteractableObject",
            "Colliders", "Terrain", "MiscLevelGeometry", "MapHazards", "HUD", "Visor", "HelmetVisor", "MapRadar", "Enemies", "Props", "PlayerRagdoll" };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) if (NameToLayer(n) is int l and >= 0) m |= 1 << l;
            return m;
        }
    }

    public class Animator : Behaviour { }
}
