/*
 * Builds an audit of memory writes and memory-held transfer targets for a 16-bit NE executable
 * from whole-program discovery results. Build checks that the image matches the discovery hash,
 * then makes three passes over the discovered instructions, each decoded by Iced. The first pass
 * records indirect calls and jumps through memory. The second pass walks each basic block and
 * keeps a snapshot of known segment selectors per instruction, using SegmentStep. The third pass
 * uses those snapshots and the discovery's data references to resolve each write's targets, so it
 * must run after the block walk.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Iced.Intel;
using Translator.Binary;

namespace Translator.Analysis;

public static class NeMemoryAuditBuilder
{
    public static NeMemoryAudit Build(byte[] image, NeWholeProgramDiscovery discovery)
    {
        var executable = new NeExecutableReader().Read(image);
        // Discovery addresses and bytes are only meaningful for the exact image they were derived
        // from, so any hash difference aborts before decoding.
        if (executable.Sha256 != discovery.ExecutableSha256) throw new InvalidDataException("Memory audit image/discovery hash mismatch.");
        var factory = new InstructionInfoFactory();
        var writes = new List<NeMemoryWriteSite>(); var pointers = new List<NePointerStorage>();
        // These are DS displacements of indirect transfers that have no base or index register.
        // The write pass flags writes that overlap any of them.
        var transferCellOffsets = new HashSet<ulong>();
        foreach (var i in discovery.Instructions) {
            var instruction = Decode(i.Original);
            // Only memory-operand forms are audited here; indirect transfers through a register
            // have no storage cell.
            if ((instruction.FlowControl is FlowControl.IndirectCall or FlowControl.IndirectBranch) && instruction.Op0Kind == OpKind.Memory) {
                bool runtimeOffset = instruction.MemoryBase != Register.None || instruction.MemoryIndex != Register.None;
                if (!runtimeOffset && instruction.MemorySegment == Register.DS) transferCellOffsets.Add(instruction.MemoryDisplacement64);
                pointers.Add(new(i.Original.Address, i.Original.Text, instruction.MemorySegment.ToString(), instruction.MemoryDisplacement64, runtimeOffset, instruction.MemorySegment == Register.CS ? "Readonly original code storage; verified table or explicit runtime target validation" : "Mutable original-width pointer storage; read at each transfer and validate against approved compiled entries; never cache or reinterpret as a native pointer"));
            }
        }
        // ToDictionary throws if two discovered instructions share an address.
        var byAddress = discovery.Instructions.ToDictionary(i => i.Original.Address, i => i.Original);
        // Intraprocedural known segment register evidence, invalidated at calls.
        var state = new Dictionary<NeBinaryAddress, Dictionary<Register, int>>();
        foreach (var block in discovery.BasicBlocks) {
            // Each block starts with only CS known, as the block's own segment index. No register
            // state flows in from predecessor blocks.
            var cur = new Dictionary<Register, int> { [Register.CS] = block.Address.SegmentIndex };
            int? lastSegment = null;
            foreach (var address in block.Instructions) {
                var original = byAddress[address]; var instruction = Decode(original);
                // The snapshot is copied before the step, so it holds the values in force while
                // this instruction executes, not after it.
                state[address] = new(cur);
                var info = factory.GetInfo(ref instruction);
                // This looks for a non-additive, supported, non-import relocation of address type
                // 2 whose source offset falls inside this instruction's bytes. Its target segment
                // is what an immediate MOV loads.
                var far = executable.Relocations.FirstOrDefault(r => r.SourceSegmentIndex == address.SegmentIndex && r.RawAddressType == 2 && !r.Additive && r.Supported && r.Import is null && r.SourceOffsets.Any(o => o >= address.Offset && o < address.Offset + original.Size));
                // The returned pushed value becomes lastSegment for the next instruction only, so
                // a push and its matching pop must be adjacent.
                lastSegment = SegmentStep(cur, instruction, info, far?.TargetSegmentIndex, lastSegment);
                // CS is pinned again because a call inside SegmentStep clears every register, CS
                // included.
                cur[Register.CS] = block.Address.SegmentIndex;
            }
        }
        foreach (var i in discovery.Instructions) {
            var original = i.Original; var instruction = Decode(original);
            var info = factory.GetInfo(ref instruction);
            foreach (var memory in info.GetUsedMemory().Where(m => IsWrite(m.Access))) {
                bool runtimeSelectorOrOffset = memory.Base != Register.None || memory.Index != Register.None;
                var precise = discovery.Graph.Dependencies.Where(d => d.Site == original.Address && d.Kind == "DataReference" && d.Target.HasValue).Select(d => d.Target!.Value).Distinct().Order().ToList();
                // This adds a static target from the segment snapshot. For example, if DS is known
                // as segment 3 and the write is to [0x120] with no base or index, the target (3,
                // 0x120) is added.
                if (!runtimeSelectorOrOffset && memory.Displacement <= 0xffff && state.TryGetValue(original.Address, out var knownSegments) && knownSegments.TryGetValue(memory.Segment, out var selector)) precise.Add(new(selector, (ushort)memory.Displacement));
                bool executableTarget;
                // Segments are indexed from 1, hence the -1. A write through CS counts as
                // executable. A register known to hold a code segment counts too. An unknown
                // register, or one holding a data segment, counts as executable only for a fixed
                // offset with some precise target in a non-data segment.
                if (memory.Segment == Register.CS) executableTarget = true;
                else if (!state.TryGetValue(original.Address, out var known) || !known.TryGetValue(memory.Segment, out var valueSelector) || executable.Segments[valueSelector - 1].IsData) executableTarget = !runtimeSelectorOrOffset && precise.Any(t => !executable.Segments[t.SegmentIndex - 1].IsData);
                else executableTarget = true;
                // Proof is required when the address depends on registers, when nothing resolved
                // it, or when discovery recorded an unresolved data reference at this site.
                bool proofRequired = runtimeSelectorOrOffset || precise.Count == 0 || discovery.Graph.Dependencies.Any(d => d.Site == original.Address && d.Kind == "DataReference" && !d.Target.HasValue);
                // The last flag marks DS writes that use a runtime offset or overlap a 4-byte
                // transfer cell. For example, with a cell at 0x40 and a 2-byte write at 0x42, the
                // checks 0x42 < 0x44 and 0x44 > 0x40 both hold, so the write overlaps.
                writes.Add(new(original.Address, original.Text, memory.Segment.ToString(), memory.MemorySize.GetSize(), $"{memory.Base}+{memory.Index}*{memory.Scale}+0x{memory.Displacement:X}", precise.Distinct().Order().ToArray(), proofRequired, executableTarget, memory.Segment == Register.DS && (runtimeSelectorOrOffset || transferCellOffsets.Any(o => memory.Displacement < o + 4UL && (ulong)((long)memory.Displacement + Math.Max(1, memory.MemorySize.GetSize())) > o))));
            }
        }
        int executableTargets = writes.Count(w => w.ExecutableTarget);
        return new("NeMemoryAudit.v1", executable.Sha256,
            "Audit all discovered original instruction interpretations with Iced explicit/implicit memory access metadata and context-sensitive data references. Code is immutable across all aliases. Proven code writes require explicit static resolution; unknown dynamic selectors/offsets remain guarded at runtime. Mutable procedure-pointer cells are data and select precompiled entries on every use. This audit does not claim exhaustive absence of self-modification on undiscovered or unexecuted paths.",
            discovery.Instructions.Count, writes.Select(w => w.Site).Distinct().Count(), writes.Count, executableTargets, writes.Count(w => w.RuntimeSelectorOrOffset),
            executableTargets != 0, false, writes, pointers, discovery.CodeRegions.Where(r => r.Classification == "VerifiedEmbeddedData").ToArray(),
            ["Original initialized bytes, BSS, stack/heap reservations and relocation results are supplied by the NE loader, before code storage is sealed.", "Writes through original selectors, far pointers and aliases are permission-checked before mutation. Executable-storage writes record selector, offset and width, then fail explicitly.", "Stack CALL/RET/RETF and interrupt frames use original guest storage and 16-bit arithmetic. Callback CPU snapshots do not roll back persistent task memory.", "Whole-program discovery still contains unresolved bytes; runtime guards supplement, rather than erase, that uncertainty."]);
    }
    /// <summary>
    /// Decodes a single instruction in 16-bit mode from its stored hex bytes. IP is set to the
    /// original offset so that relative branch targets match the instruction's real address.
    /// </summary>
    private static Instruction Decode(NeInstructionInventory item) { var decoder = Decoder.Create(16, new ByteArrayCodeReader(Convert.FromHexString(item.BytesHex))); decoder.IP = item.Address.Offset; return decoder.Decode(); }
    /// <summary>
    /// One instruction's effect on the known segment values held in registers. The value a MOV
    /// copies, or the relocated segment of an immediate MOV, is read before this instruction's
    /// writes forget the registers they touch. A pop restores a value only when the instruction
    /// just before it pushed a tracked register (lastPushed; any other instruction in between
    /// resets it). Returns the value this instruction pushes, if any. Calls forget everything.
    /// </summary>
    internal static int? SegmentStep(Dictionary<Register, int> known, Instruction instruction, InstructionInfo info, int? relocatedSegment, int? lastPushed)
    {
        // The source value is read first because the write-clearing loop below may remove it. In
        // mov ds, ax for example, AX must be read before anything is forgotten.
        var movedSegment = instruction.OpCount >= 2 && instruction.Op1Kind == OpKind.Register && known.TryGetValue(instruction.Op1Register, out var moved) ? moved : (int?)null;
        if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op1Kind == OpKind.Immediate16 && relocatedSegment is not null) movedSegment = relocatedSegment;
        var poppedSegment = instruction.Mnemonic == Mnemonic.Pop ? lastPushed : null;
        // Clearing compares full registers, so a write to AL also forgets a value tracked under
        // AX.
        foreach (var used in info.GetUsedRegisters().Where(u => IsWrite(u.Access))) foreach (var register in known.Keys.Where(r => r.GetFullRegister() == used.Register.GetFullRegister()).ToArray()) known.Remove(register);
        if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Kind == OpKind.Register && movedSegment is { } movedValue) known[instruction.Op0Register] = movedValue;
        if (instruction.Mnemonic == Mnemonic.Pop && instruction.Op0Kind == OpKind.Register && poppedSegment is { } restored) known[instruction.Op0Register] = restored;
        int? pushed = instruction.Mnemonic == Mnemonic.Push && instruction.Op0Kind == OpKind.Register && known.TryGetValue(instruction.Op0Register, out var pushedSegment) ? pushedSegment : null;
        if (instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall) known.Clear();
        return pushed;
    }
    /// <summary>
    /// Conditional and read-modify-write accesses count as writes, so they also invalidate register
    /// state and appear in the audit.
    /// </summary>
    internal static bool IsWrite(OpAccess a) => a is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
