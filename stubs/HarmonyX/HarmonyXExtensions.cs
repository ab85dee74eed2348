// Stand-in for HarmonyX (the loader's Harmony fork): its extra Harmony calls, built on Lib.Harmony.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using MonoMod.Cil;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    // original -> (owner id, manipulator), in registration order
    static readonly Dictionary<MethodBase, List<(string owner, MethodInfo method)>> manipulators = new();
    static readonly HarmonyMethod shared = new(typeof(HarmonyXExtensions), nameof(RunManipulators));

    public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();

    public static void UnpatchSelf(this Harmony harmony)
    {
        List<MethodBase> left = new();
        lock (manipulators)
            foreach (var (original, list) in manipulators)
                if (list.RemoveAll(e => e.owner == harmony.Id) > 0 && list.Count > 0) left.Add(original);
        harmony.UnpatchAll(harmony.Id);
        // Other owners' manipulators stay: the shared transpiler is registered again under one of them.
        foreach (MethodBase original in left) Register(original);
    }

    /// <summary>
    /// HarmonyX applies an ILManipulator as its own patch kind. Here each one is kept in a static
    /// list and run by one shared transpiler, registered under the first owner still holding
    /// manipulators for that method.
    /// </summary>
    public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
        HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
    {
        MethodInfo replacement = harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        if (ilmanipulator == null) return replacement;
        var entry = (harmony.Id, ilmanipulator.method);
        lock (manipulators)
        {
            if (!manipulators.TryGetValue(original, out var list)) manipulators[original] = list = new();
            list.Add(entry);
        }
        try { return Register(original) ?? harmony.Patch(original); }
        catch { lock (manipulators) manipulators[original].Remove(entry); throw; }
    }

    // Adds the shared transpiler once per original (under the first remaining owner); null if already there.
    static MethodInfo Register(MethodBase original)
    {
        if (Harmony.GetPatchInfo(original)?.Transpilers.Any(p => p.PatchMethod == shared.method) == true) return null;
        string owner;
        lock (manipulators) owner = manipulators[original][0].owner;
        return new Harmony(owner).Patch(original, transpiler: shared);
    }

    static IEnumerable<CodeInstruction> RunManipulators(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
    {
        MethodInfo[] list;
        lock (manipulators)
            list = manipulators.TryGetValue(__originalMethod, out var entries) ? entries.Select(e => e.method).ToArray() : [];
        if (list.Length == 0) return instructions;
        ILContext context = new(instructions);
        foreach (MethodInfo m in list) ((System.Action<ILContext>)m.CreateDelegate(typeof(System.Action<ILContext>)))(context);
        return context.ToCode(generator);
    }
}
