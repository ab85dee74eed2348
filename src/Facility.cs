using GameNetcodeStuff;
using HarmonyLib;
using System.Linq.Expressions;
using System.Reflection.Emit;
using Unity.Netcode;
using UnityEngine;

namespace CompanyGym;

/// <summary>
/// The first four members are the training benches. The rest are gym fixtures.
/// </summary>
internal enum Facility { StrongmanBench, SprinterBench, EnduranceBench, AcrobatBench, ChairLeft,
    ChairRight, Shower, Toilet, Fridge, Stereo, Coffee, Washbasin }
