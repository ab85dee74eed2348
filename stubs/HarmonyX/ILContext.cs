// Stand-in for MonoMod.Cil (HarmonyX's IL manipulators): ILContext/ILCursor over Mono.Cecil.Cil instructions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil;

public enum MoveType { Before, AfterLabel, After }

// Operands stay reflection objects (MethodInfo, FieldInfo, Type, LocalBuilder, ...); branch operands are the
// target Instruction (Instruction[] for switch). Harmony labels and exception blocks ride along per instruction.
public class ILContext
{
    static readonly Dictionary<short, OpCode> cecilOps = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
    static readonly Dictionary<short, Emit.OpCode> emitOps = typeof(Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(f => (Emit.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
    readonly Dictionary<Instruction, List<Emit.Label>> labels = new();
    readonly Dictionary<Instruction, List<ExceptionBlock>> blocks = new();

    public Collection<Instruction> Instrs { get; } = new();

    /// <summary>
    /// Built from Harmony's instruction list, where MonoMod builds an ILContext over a Cecil method
    /// body. Each branch operand that was a Harmony label becomes the Instruction that carried that
    /// label.
    /// </summary>
    internal ILContext(IEnumerable<CodeInstruction> code)
    {
        Dictionary<Emit.Label, Instruction> targets = new();
        foreach (CodeInstruction c in code)
        {
            Instruction i = Create(cecilOps[c.opcode.Value], c.operand);
            Instrs.Add(i);
            if (c.labels.Count > 0) { labels[i] = [.. c.labels]; foreach (var l in c.labels) targets[l] = i; }
            if (c.blocks.Count > 0) blocks[i] = [.. c.blocks];
        }
        foreach (Instruction i in Instrs)
            if (i.Operand is Emit.Label l) i.Operand = targets[l];
            else if (i.Operand is Emit.Label[] ls) i.Operand = ls.Select(x => targets[x]).ToArray();
    }

    internal static Instruction Create(OpCode opcode, object operand)
    {
        Instruction i = Instruction.Create(OpCodes.Nop);
        i.OpCode = opcode;
        i.Operand = operand;
        return i;
    }

    // Branches, labels and the starts of exception blocks that were at `from` move to `to`.
    internal void Retarget(Instruction from, Instruction to)
    {
        foreach (Instruction i in Instrs)
            if (i != to && i.Operand == from) i.Operand = to;
            else if (i.Operand is Instruction[] a) for (int k = 0; k < a.Length; k++) if (a[k] == from) a[k] = to;
        if (labels.Remove(from, out var ls)) labels[to] = ls;
        if (blocks.TryGetValue(from, out var bs))
        {
            var begins = bs.Where(b => b.blockType != ExceptionBlockType.EndExceptionBlock).ToList();
            if (begins.Count == 0) return;
            bs.RemoveAll(begins.Contains);
            blocks[to] = begins;
        }
    }

    /// <summary>
    /// Has no counterpart in MonoMod, whose context edits a Cecil method body directly. Here the
    /// edited list is turned back into Harmony code, defining a fresh label for any branch target
    /// that has none.
    /// </summary>
    internal List<CodeInstruction> ToCode(Emit.ILGenerator generator)
    {
        Emit.Label LabelOf(Instruction target)
        {
            if (!labels.TryGetValue(target, out var ls)) labels[target] = ls = new();
            if (ls.Count == 0) ls.Add(generator.DefineLabel());
            return ls[0];
        }
        List<CodeInstruction> code = Instrs.Select(i => new CodeInstruction(emitOps[i.OpCode.Value],
            i.Operand is Instruction t ? LabelOf(t) : i.Operand is Instruction[] ts ? ts.Select(LabelOf).ToArray() : i.Operand)).ToList();
        for (int k = 0; k < code.Count; k++)
        {
            if (labels.TryGetValue(Instrs[k], out var ls)) code[k].labels.AddRange(ls);
            if (blocks.TryGetValue(Instrs[k], out var bs)) code[k].blocks.AddRange(bs);
        }
        return code;
    }
}

public class ILCursor
{
    bool afterLabel;
    public ILContext Context { get; }
    public Collection<Instruction> Instrs => Context.Instrs;
    public int Index { get; set; }
    public Instruction Next => Index < Instrs.Count ? Instrs[Index] : null;

    public ILCursor(ILContext context) => Context = context;

    // AfterLabel: what is emitted next goes before instr and takes over the branches and labels aimed at instr.
    public ILCursor Goto(Instruction instr, MoveType moveType = MoveType.Before)
    {
        int i = Instrs.IndexOf(instr);
        if (i < 0) throw new ArgumentException("Instruction is not in this context");
        Index = moveType == MoveType.After ? i + 1 : i;
        afterLabel = moveType == MoveType.AfterLabel;
        return this;
    }

    /// <summary>
    /// Only these two Emit overloads exist. MonoMod's cursor has more of them, for other operand
    /// types.
    /// </summary>
    public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));
    public ILCursor Emit(OpCode opcode, MethodBase method) => Insert(ILContext.Create(opcode, method));

    ILCursor Insert(Instruction instr)
    {
        Instruction next = Next;
        Instrs.Insert(Index++, instr);
        if (afterLabel && next != null) Context.Retarget(next, instr);
        afterLabel = false;
        return this;
    }
}

public static class ILPatternMatchingExt
{
    public static bool MatchCallOrCallvirt(this Instruction instr, MethodBase method) =>
        (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && instr.Operand is MethodBase m && method != null
        && (m == method || m.DeclaringType == method.DeclaringType && m.MetadataToken == method.MetadataToken && m.ToString() == method.ToString());
}
