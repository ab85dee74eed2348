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

/// <summary>
/// Saves and snapshots hold these numbers; (int)perk - 9 is the row in GymRules.Bays.
/// </summary>
public enum GymPerk { None = 0, Strongman = 9, Runner, Distance, Agile }

/// <summary>
/// Sent as one byte. The last three carry a pass tier, the others a station.
/// </summary>
internal enum WorkoutNotice { Unlock, Advance, Renew, Directions, Pass, Included, PurchaseFailed, Purchased }
