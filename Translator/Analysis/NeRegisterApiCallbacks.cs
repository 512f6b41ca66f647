/*
 * Finds the places where a 16-bit NE program calls the DOS interrupt service, through INT 21h or
 * the KERNEL import with ordinal 102 or named DOS3Call, with AH=25h and DS:DX pointing into a code
 * segment. Each instruction is decoded from its stored bytes, and a forward dataflow pass runs
 * over a worklist. The pass tracks constant AX and DX, DS and AX as segment indexes, and a
 * selector that was just pushed. States are merged with Facts.Meet until no state changes, and the
 * call sites that still qualify are returned.
 */
using Iced.Intel;
using Translator.Binary;

namespace Translator.Analysis;

internal static class NeRegisterApiCallbacks
{
    public static IReadOnlyList<NeRegisterApiCallback> Find(IReadOnlyList<NeDiscoveredFunction> functions, NeExecutable executable)
    {
        // DistinctBy is needed because functions can share instructions, and ToDictionary throws
        // on duplicate keys.
        Dictionary<NeBinaryAddress, NeInstructionInventory> rows =
            functions.SelectMany(f => f.Instructions).DistinctBy(i => i.Address).ToDictionary(i => i.Address);
        Dictionary<NeBinaryAddress, Instruction> instructions = rows.ToDictionary(
            p => p.Key,
            p =>
            {
                // Each instruction is decoded alone in 16-bit mode. Setting IP to its segment
                // offset makes NearBranch16 targets come out as offsets in the same segment.
                Decoder d = Decoder.Create(16, new ByteArrayCodeReader(Convert.FromHexString(p.Value.BytesHex)));
                d.IP = p.Key.Offset;
                return d.Decode();
            });
        // Import references are grouped by call site, so a site with several dependencies is
        // checked against all of them.
        Dictionary<NeBinaryAddress, NeImportReference[]> imports = functions.SelectMany(f => f.Dependencies)
            .Where(d => d.Import is not null).GroupBy(d => d.Site)
            .ToDictionary(g => g.Key, g => g.Select(d => d.Import!).Distinct().ToArray());
        Dictionary<NeBinaryAddress, Facts> states = [];
        Queue<NeBinaryAddress> pending = new();
        void Next(NeBinaryAddress address, Facts facts)
        {
            // Targets outside the inventory are dropped, which also keeps the instructions[a]
            // lookup from throwing.
            if (!rows.ContainsKey(address))
            {
                return;
            }
            if (!states.TryGetValue(address, out Facts? old))
            {
                states.Add(address, facts);
                pending.Enqueue(address);
            }
            else
            {
                // Meet only turns values into null, so each address changes a limited number of
                // times and the loop ends.
                Facts met = old.Meet(facts);
                if (met != old)
                {
                    states[address] = met;
                    pending.Enqueue(address);
                }
            }
        }
        Dictionary<NeBinaryAddress, NeRegisterApiCallback> candidates = [];
        InstructionInfoFactory factory = new();
        foreach (NeDiscoveredFunction f in functions)
        {
            // Function entries start with every register unknown.
            Next(f.Address, new());
        }
        while (pending.TryDequeue(out NeBinaryAddress a))
        {
            Instruction ins = instructions[a];
            Facts before = states[a];
            // A revisited site is judged again on its weaker facts, so an earlier match may not
            // survive.
            candidates.Remove(a);
            if (imports.TryGetValue(a, out NeImportReference[]? refs) && refs.Any(i =>
                    i.Module.Equals("KERNEL", StringComparison.OrdinalIgnoreCase) && (i.Ordinal == 102 || i.Name?.Equals("DOS3Call", StringComparison.OrdinalIgnoreCase) == true)) ||
                (ins.Mnemonic == Mnemonic.Int && ins.Immediate8 == 0x21))
            {
                // For example, AX=2512h gives 2512h>>8 = 25h. With DS=2, DX=40h and segment 2 a
                // code segment whose FileLength is 100h, this records vector 2:0040. DS is a
                // 1-based segment index.
                if (before.Ax is { } axVector && axVector >> 8 == 0x25 && before.Dx is { } dxVector &&
                    before.Ds is { } dsVector && new NeBinaryAddress(dsVector, dxVector) is { } vector &&
                    dsVector >= 1 && dsVector <= executable.Segments.Count &&
                    !executable.Segments[dsVector - 1].IsData && dxVector < executable.Segments[dsVector - 1].FileLength)
                    candidates[a] = new(a, vector,
                    "Verified DOS Set Interrupt Vector contract: original register dataflow proves AH=25h and code DS:DX; runtime instructions are not generated or interpreted");
            }
            ushort? ax = before.Ax, dx = before.Dx;
            int? ds = before.Ds, axSelector = before.AxSelector, stackSelector = null;
            InstructionInfo info = factory.GetInfo(ins);
            foreach (UsedRegister r in info.GetUsedRegisters())
            {
                // This runs before the specific assignments below, so those can restore a value
                // this loop cleared. GetFullRegister maps AL, AH and AX to RAX, so a write to AH
                // also makes AX unknown.
                if (r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                {
                    if (r.Register.GetFullRegister() == Register.RAX) { ax = null; axSelector = null; }
                    if (r.Register.GetFullRegister() == Register.RDX) dx = null;
                    if (r.Register == Register.DS) ds = null;
                }
            }
            if (ins.Mnemonic == Mnemonic.Mov && ins.Op0Kind == OpKind.Register && ins.Op1Kind == OpKind.Immediate16)
            {
                if (ins.Op0Register == Register.AX) ax = ins.Immediate16;
                if (ins.Op0Register == Register.DX) dx = ins.Immediate16;
                // A relocation inside the instruction's bytes means the immediate is patched at
                // load time, so it is not a real constant. For AX it can still name a target
                // segment.
                if (executable.Relocations.FirstOrDefault(r => r.SourceSegmentIndex == a.SegmentIndex && r.SourceOffsets.Any(o => o >= a.Offset && o < a.Offset + ins.Length)) is { } rel)
                {
                    if (ins.Op0Register == Register.AX)
                    {
                        ax = null;
                        if (rel.Supported && !rel.Additive && rel.Import is null && rel.RawAddressType == 2) axSelector = rel.TargetSegmentIndex;
                    }
                    if (ins.Op0Register == Register.DX) dx = null;
                }
            }
            if (ins.Mnemonic == Mnemonic.Mov && ins.Op0Kind == OpKind.Register && ins.Op1Kind == OpKind.Register)
            {
                if (ins.Op0Register == Register.AX) axSelector = Selector(ins.Op1Register);
                if (ins.Op0Register == Register.DS) ds = Selector(ins.Op1Register);
            }
            // stackSelector is reset on every other instruction, so POP DS only gets the selector
            // from a PUSH that runs right before it.
            if (ins.Mnemonic == Mnemonic.Push && ins.Op0Kind == OpKind.Register) stackSelector = Selector(ins.Op0Register);
            if (ins.Mnemonic == Mnemonic.Pop && ins.Op0Register == Register.DS) ds = before.StackSelector;
            // This reads the state before the instruction, so MOV DS,AX uses the AX selector as it
            // was before the move.
            int? Selector(Register register) => register == Register.CS ? a.SegmentIndex : register == Register.DS ? before.Ds : register == Register.AX ? before.AxSelector : null;
            Facts after = new(ax, dx, ds, axSelector, stackSelector);
            // The ushort cast wraps the fall-through offset at the end of the segment.
            NeBinaryAddress next = new(a.SegmentIndex, (ushort)(a.Offset + ins.Length));
            if (ins.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                // The callee is not followed. Facts after a call are reset because the callee may
                // change any register.
                Next(next, new());
            }
            else if (ins.FlowControl == FlowControl.ConditionalBranch)
            {
                Next(next, after);
                if (ins.Op0Kind == OpKind.NearBranch16) Next(new NeBinaryAddress(a.SegmentIndex, ins.NearBranch16), after);
            }
            else if (ins.FlowControl == FlowControl.UnconditionalBranch)
            {
                if (ins.Op0Kind == OpKind.NearBranch16) Next(new NeBinaryAddress(a.SegmentIndex, ins.NearBranch16), after);
            }
            else if (ins.FlowControl is FlowControl.Next or FlowControl.Interrupt)
            {
                Next(next, after);
            }
        }
        // Ordering by site gives a stable result whatever order the worklist ran in.
        return [.. candidates.Values.OrderBy(c => c.Site)];
    }
    /// <summary>
    /// A null member means unknown. Record value equality lets Next detect when a merge changed
    /// nothing.
    /// </summary>
    private sealed record Facts(
        ushort? Ax = null,
        ushort? Dx = null,
        int? Ds = null,
        int? AxSelector = null,
        int? StackSelector = null)
    {
        /// <summary>
        /// Each member is kept only if both sides agree. For example, Ax 2500h with 2500h stays
        /// 2500h, but Dx 10h with 20h becomes null.
        /// </summary>
        public Facts Meet(Facts other) => new(
            Ax == other.Ax ? Ax : null,
            Dx == other.Dx ? Dx : null,
            Ds == other.Ds ? Ds : null,
            AxSelector == other.AxSelector ? AxSelector : null,
            StackSelector == other.StackSelector ? StackSelector : null);
    }
}
