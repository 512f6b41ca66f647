/*
 * Lowers functions that NE discovery has already found into IR instructions, refusing anything it
 * cannot check against the executable itself. For each selected function it copies the segment
 * into a zero-filled buffer and compares every recorded instruction's bytes with that buffer. It
 * then decodes each instruction again as 16-bit code and turns calls, returns, branches, jump
 * tables and relocated immediates into IR operations, each matched against the graph's dependency
 * edges and the file's relocations. The public entry points differ only in the gates they check
 * before calling BuildCore and in the options they pass. After lowering, a final pass checks that
 * each direct, indirect and tail transfer uses the same near/far distance as its callee's return.
 * Any unproven case throws an exception that names the address, the decoded code and the original
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Linq;
using Iced.Intel;
using Translator.IR;
using Translator.Binary;
using Win16_Runtime;

namespace Translator.Analysis;

/// <summary>
/// Holds no instance state, so one builder can serve any number of calls; the only shared data is
/// the read-only string-operation set at the end of the class.
/// </summary>
public sealed class NeBinaryIrBuilder
{
    /// <summary>
    /// Symbol used in place of a relocated segment selector immediate, e.g. index 3 gives
    /// "__ne_selector_0003".
    /// </summary>
    public static string SelectorSymbol(int index) => $"__ne_selector_{index:X4}";
    /// <summary>
    /// Fallback symbol for an internal call target that is not a graph function but is listed as
    /// rejected, e.g. segment 2 offset 0x1A gives "ne_0002_001A".
    /// </summary>
    public static string NativeSymbol(NeBinaryAddress address) =>
        $"ne_{address.SegmentIndex:X4}_{address.Offset:X4}";

    /// <summary>
    /// Lowers every function and is subject to all BuildCore gates: no whole-program discovery mode
    /// and a complete dependency closure.
    /// </summary>
    public IrModule Build(ReadOnlySpan<byte> image, NeProgramGraph graph) => BuildCore(image, graph, null);
    /// <summary>
    /// Lowers only the function at the given address; the whole-program and closure gates are
    /// lifted, imports without a contract become "__unimplemented_" symbols, and indirect-call
    /// target sets are not validated.
    /// </summary>
    public IrModule AuditFunction(ReadOnlySpan<byte> image, NeProgramGraph graph, NeBinaryAddress function) => BuildCore(image, graph, function);
    /// <summary>
    /// Lowers one instruction in isolation and returns its IR form without the LABEL that precedes
    /// it.
    /// </summary>
    public IrInstruction AuditInstruction(ReadOnlySpan<byte> image, NeProgramGraph graph, NeBinaryAddress region, NeBinaryAddress address)
    {
        // SingleOrDefault also throws when two discovered functions share the region address, so
        // the region must be unique as well as present.
        if (!(graph.Functions.SingleOrDefault(f => f.Address == region)
                ?? throw new ArgumentException("Unknown discovery region.", nameof(region)))
            .Instructions.Any(i => i.Address == address))
            throw new ArgumentException("Instruction is absent from discovery region.", nameof(address));
        // Passing the region as the audit function restricts lowering to that function, and the
        // instruction filter leaves exactly one LABEL plus one operation in it.
        var module = BuildCore(image, graph, region, auditInstruction: address);
        return module.Functions.Single().Instructions.Single(i => i.Operation != "LABEL");
    }
    public IrModule BuildWithContracts(
        ReadOnlySpan<byte> image,
        NeProgramGraph graph,
        IReadOnlyDictionary<string, Win16ApiMetadata> contracts)
    {
        ArgumentNullException.ThrowIfNull(contracts);
        // The only diagnostic tolerated is UnresolvedDependency, and every unresolved edge must be
        // an import whose identity has an entry in contracts; unresolved internal or indirect
        // edges are refused here.
        if (graph.Diagnostics.Any(d => d.Code != "UnresolvedDependency") ||
            graph.Dependencies.Any(d => !d.Resolved && (d.Import is null || !contracts.ContainsKey(d.Import.Identity))))
            throw new InvalidDataException("Explicit native contracts cannot authorize unknown targets or control-flow diagnostics.");
        // Supplying contracts makes BuildCore skip its closure-complete gate, because the check
        // above has already accounted for every unresolved edge.
        return BuildCore(image, graph, null, contracts);
    }
    public IrModule BuildBounded(
        ReadOnlySpan<byte> image,
        NeProgramGraph graph,
        IReadOnlyDictionary<string, Win16ApiMetadata> contracts,
        ISet<string> rejectedImports,
        ISet<NeBinaryAddress> rejectedFunctions,
        ISet<NeBinaryAddress>? rejectedIndirectSites = null)
    {
        // Each rejected indirect site must be the address of an instruction that discovery marked
        // as an IndirectCall in some function; any other address is refused.
        if (rejectedIndirectSites is not null && rejectedIndirectSites.Any(site =>
                !graph.Functions.SelectMany(f => f.Instructions)
                    .Any(i => i.Address == site && i.FlowControl == "IndirectCall")))
            throw new InvalidDataException("A fatal indirect boundary must identify an evidenced selected indirect call.");
        // An unresolved edge is excused when it is an import in contracts or in rejectedImports,
        // or an IndirectCall at a rejected site; when rejectedIndirectSites is null the last
        // comparison is null != true, so no indirect call is excused that way.
        if (graph.Diagnostics.Any(d => d.Code != "UnresolvedDependency") ||
            graph.Dependencies.Any(d => !d.Resolved
                && (d.Import is null || (!contracts.ContainsKey(d.Import.Identity) && !rejectedImports.Contains(d.Import.Identity)))
                && (d.Kind != "IndirectCall" || rejectedIndirectSites?.Contains(d.Site) != true)))
            throw new InvalidDataException("Fatal boundaries cannot authorize unknown control flow.");
        return BuildCore(image, graph, null, contracts, rejectedImports, rejectedFunctions, rejectedIndirectSites);
    }

    /// <summary>
    /// Shared lowering path; auditFunction limits work to one function, and auditInstruction
    /// further limits it to one instruction and returns a diagnostic-only module early.
    /// </summary>
    private IrModule BuildCore(
        ReadOnlySpan<byte> image,
        NeProgramGraph graph,
        NeBinaryAddress? auditFunction,
        IReadOnlyDictionary<string, Win16ApiMetadata>? contracts = null,
        ISet<string>? rejectedImports = null,
        ISet<NeBinaryAddress>? rejectedFunctions = null,
        ISet<NeBinaryAddress>? rejectedIndirectSites = null,
        NeBinaryAddress? auditInstruction = null)
    {
        // Whole-program discovery is accepted only when a single function is being audited.
        if (graph.DiscoveryMode == "WholeProgram" && !auditFunction.HasValue)
            throw new InvalidDataException(
                "Whole-program discovery includes candidate and ambiguous code; executable lowering requires later whole-program validation.");
        // The image is copied into an array once, because the reader, the jump-table analyzer and
        // the per-segment copies below are all given the array.
        var imageBytes = image.ToArray();
        var executable = new NeExecutableReader().Read(imageBytes);
        // The graph must describe exactly this file: both the SHA-256 and the byte length recorded
        // in the graph have to match.
        if (graph.ExecutableSha256 != executable.Sha256 || graph.ExecutableSize != imageBytes.Length)
            throw new InvalidDataException("Binary IR graph/executable identity mismatch.");
        // The closure gate applies only to a plain build; audits skip it, and contract builds have
        // already checked their unresolved edges.
        if (!auditFunction.HasValue && contracts is null && !graph.ClosureComplete)
            throw new InvalidDataException("Binary IR requires a complete dependency closure; inspect the graph's unresolved dependencies.");
        var functions = new List<IrFunction>();
        // With no audit address every function is lowered; an audit address that matches no
        // function lowers nothing and yields a module with no functions.
        foreach (var fn in graph.Functions.Where(f => auditFunction is null || f.Address == auditFunction))
        {
            // Segment indices in addresses are 1-based, while the Segments list is 0-based.
            var segment = executable.Segments[fn.Address.SegmentIndex - 1];
            // Bytes beyond the segment's file length stay zero, so decoding and byte comparison
            // see the segment as it would be laid out in memory.
            var memory = new byte[segment.MemoryLength];
            imageBytes.AsSpan(segment.FileOffset, segment.FileLength).CopyTo(memory);
            var instructions = new List<IrInstruction>();
            // Collects the distance and pop count of each return in the function; these fix the
            // function's entry distance and stack-cleanup contract below.
            var exits = new List<(CallDistance Distance, ushort Pop)>();
            foreach (var original in fn.Instructions.Where(i => auditInstruction is null || i.Address == auditInstruction))
            {
                // The recorded hex is compared with Convert.ToHexString output, which is
                // uppercase, so the graph must store uppercase hex, e.g. "8B07" rather than
                // "8b07".
                if (original.Address.SegmentIndex != segment.Index ||
                    original.Address.Offset >= segment.FileLength ||
                    original.Address.Offset > memory.Length - original.Size ||
                    Convert.ToHexString(memory.AsSpan(original.Address.Offset, original.Size)) != original.BytesHex)
                    throw new InvalidDataException($"Binary instruction inventory mismatch at {original.Address}.");
                // Only the instruction's own bytes are decoded, and IP is set to its offset so
                // near-branch targets come out as offsets within the segment.
                var decoder = Decoder.Create(16, new ByteArrayCodeReader(memory, original.Address.Offset, original.Size));
                decoder.IP = original.Address.Offset;
                var ins = decoder.Decode();
                // A length that differs from the recorded size means discovery and this decoder
                // split the bytes differently, so the instruction is refused.
                if (ins.IsInvalid || ins.Length != original.Size)
                    throw new InvalidDataException($"Binary decoding mismatch at {original.Address}.");
                // The constant offsets give the immediate's position and size inside the
                // instruction, which the relocation checks below rely on.
                var constants = decoder.GetConstantOffsets(ref ins);
                var source = new SourceLocation($"NE:{original.Address}", 0);
                var bytes = Convert.FromHexString(original.BytesHex);
                // Counts leading prefix bytes (segment overrides, operand- and address-size, LOCK,
                // REPNE, REP); e.g. "26 8B 07" has one prefix byte. The count also decides which
                // bytes are stored as prefix hex.
                var prefix = 0;
                while (prefix < bytes.Length && bytes[prefix] is 0x26 or 0x2e or 0x36 or 0x3e or 0x64 or 0x65 or 0x66 or 0x67 or 0xf0 or 0xf2 or 0xf3)
                    prefix++;
                // Only LOCK and the address-size prefix are refused here; an operand-size prefix
                // passes this check.
                if (ins.HasLockPrefix || bytes.AsSpan(0, prefix).Contains((byte)0x67)) throw Unsupported("LOCK and 32-bit address forms are unsupported");
                // Defaults to the decoded mnemonic, e.g. "MOV"; the control-flow branches below
                // may replace it with RET, RETF, CALL, TAIL, FAULT, DISPATCH or DYNAMICJMP.
                var operation = ins.Mnemonic.ToString().ToUpperInvariant();
                var operands = new List<IrOperand>();
                var distance = CallDistance.Unspecified;
                ushort? pop = null;
                IrIndirectTransfer? transfer = null;
                var branchCondition = Condition(operation);
                // REPNE takes priority; a REP prefix on SCASB, CMPSB or CMPSW is recorded as Repe
                // because those forms stop on ZF, and on any other instruction it is Rep.
                var repeat = ins.HasRepnePrefix ? RepeatPrefix.Repne : ins.HasRepPrefix ? operation is "SCASB" or "CMPSB" or "CMPSW" ? RepeatPrefix.Repe : RepeatPrefix.Rep : RepeatPrefix.None;
                // Every instruction is preceded by a zero-length LABEL named after its offset,
                // e.g. 0x1A gives "L_001A:", which in-function branch and dispatch operands refer
                // to.
                instructions.Add(new IrInstruction("LABEL", [new("Label", Label(original.Address.Offset), null)], source, Label(original.Address.Offset) + ":", original.Address.Offset, 0));
                // Collects the relocations in this segment whose source offsets fall inside the
                // instruction's bytes, i.e. the range from the offset up to offset plus length,
                // excluding the end.
                var fixes = executable.Relocations.Where(r => r.SourceSegmentIndex == segment.Index && r.SourceOffsets.Any(o => o >= original.Address.Offset && o < original.Address.Offset + ins.Length)).ToArray();
                // Control-transfer instructions check their own relocations in the branches below
                // and are exempt from the general relocation check near the end.
                var terminal = ins.FlowControl is FlowControl.UnconditionalBranch or FlowControl.IndirectBranch or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall;

                // A rejected indirect call is lowered as a FAULT with no operands; any other
                // instruction at a rejected site is refused.
                if (rejectedIndirectSites?.Contains(original.Address) == true)
                {
                    if (ins.FlowControl != FlowControl.IndirectCall) throw Unsupported("fatal indirect boundary does not identify an indirect call");
                    operation = "FAULT";
                }
                else if (ins.FlowControl == FlowControl.Return)
                {
                    // Only the near and far RET forms, with or without a pop count, are accepted;
                    // any other return form throws.
                    distance = ins.Code is Code.Retnw_imm16 or Code.Retnw ? CallDistance.Near :
                        ins.Code is Code.Retfw_imm16 or Code.Retfw ? CallDistance.Far : throw Unsupported("return form is unsupported");
                    operation = distance == CallDistance.Far ? "RETF" : "RET";
                    // The pop count is the RET immediate, e.g. RETF 6 records (Far, 6), while a
                    // bare RET records (Near, 0).
                    pop = ins.OpCount == 0 ? (ushort)0 : ins.Immediate16;
                    exits.Add((distance, pop.Value));
                }
                else if (ins.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                {
                    operation = "CALL";
                    // A call is far when it has a direct far pointer operand or is an indirect
                    // call through a 32-bit memory pointer; every other call is near.
                    distance = ins.Op0Kind == OpKind.FarBranch16 || ins.Code == Code.Call_m1616
                        ? CallDistance.Far : CallDistance.Near;
                    if (ins.Op0Kind is OpKind.NearBranch16 or OpKind.FarBranch16)
                    {
                        // A direct call must have exactly one DirectNearCall or DirectFarCall edge
                        // at this address in the graph.
                        var edge = fn.Dependencies.SingleOrDefault(d =>
                            d.Site == original.Address &&
                            (d.Kind is "DirectNearCall" or "DirectFarCall"))
                            ?? throw Unsupported("direct call has no unique discovered target");
                        NeBinaryAddress? target = null;
                        NeImportReference? importTarget = null;
                        // A near target stays in the current segment, at the offset the decoder
                        // resolved from the relative displacement.
                        if (ins.Op0Kind == OpKind.NearBranch16)
                            target = new(segment.Index, ins.NearBranch16);
                        else
                        {
                            // The 4-byte far pointer ends the instruction, with the offset word
                            // first and the selector word two bytes later; e.g. a 5-byte far CALL
                            // at 0x100 has its pointer at 0x101 and its selector at 0x103.
                            var pointer = original.Address.Offset + ins.Length - 4;
                            // Accepts either a type 3 relocation on the whole pointer or a type 2
                            // relocation on the selector word only; it must be supported and
                            // non-additive.
                            var relocation = fixes.SingleOrDefault(r => r.RawAddressType == 3 && r.SourceOffsets.Contains((ushort)pointer))
                                ?? fixes.SingleOrDefault(r => r.RawAddressType == 2 && r.SourceOffsets.Contains((ushort)(pointer + 2)));
                            if (relocation is null || !relocation.Supported || relocation.Additive) throw Unsupported("direct far target has no supported relocation evidence");
                            importTarget = relocation.Import;
                            // Import relocations leave the internal target null; for an internal
                            // type 2 fixup the offset comes from the instruction's own operand,
                            // and otherwise from the relocation.
                            if (relocation.TargetSegmentIndex is { } targetSegment)
                                target = new(targetSegment, relocation.RawAddressType != 2
                                    ? relocation.TargetOffset!.Value
                                    : ins.FarBranch16);
                        }
                        // The target recomputed from the bytes must equal the graph edge exactly,
                        // both internal target and import, so discovery and lowering agree.
                        if (edge.Target != target || edge.Import != importTarget)
                            throw new InvalidDataException($"Binary call graph target mismatch at {original.Address}.");
                        if (edge.Target is { } internalTarget)
                        {
                            // An internal target must be a discovered function, or be listed in
                            // rejectedFunctions, in which case it is named with NativeSymbol
                            // instead.
                            var targetFunction = graph.Functions.SingleOrDefault(f => f.Address == internalTarget)
                                ?? (rejectedFunctions?.Contains(internalTarget) == true
                                    ? null
                                    : throw Unsupported("internal target has no executable binding or fatal boundary"));
                            operands.Add(new("Symbol", targetFunction?.Name ?? NativeSymbol(internalTarget)));
                        }
                        else if (edge.Import is { } importReference)
                        {
                            // The runtime registry's classification is consulted first; explicit
                            // contracts are used only when the registry gives no API.
                            var contract = Win16_Runtime.NeImportResolver.Classify(importReference).Api ??
                                (contracts?.GetValueOrDefault(importReference.Identity));
                            // The symbol falls back in order: canonical contract name,
                            // "__rejected_" name, "__unimplemented_" name during function audits,
                            // and otherwise an exception.
                            operands.Add(new("Symbol",
                                contract?.Identity.CanonicalName ??
                                    ((rejectedImports?.Contains(importReference.Identity) == true)
                                        ? $"__rejected_{importReference.Identity}"
                                        : auditFunction.HasValue
                                            ? $"__unimplemented_{importReference.Identity}"
                                            : throw Unsupported("import has no supported registry contract"))));
                        }
                        else throw Unsupported("unresolved call");
                    }
                    else
                    {
                        // An indirect call keeps its register or memory operand; the transfer
                        // record built below says where that operand may lead.
                        operands.Add(Op(0));
                        // Function audits skip target validation, so their indirect calls carry no
                        // transfer record.
                        if (!auditFunction.HasValue)
                        {
                        // The discovered indexed-call targets are sorted so they can be compared
                        // as a set with the jump-table analysis.
                        var indirectTargets = fn.Dependencies
                            .Where(d => d.Site == original.Address &&
                                (d.Kind == "IndexedNearCallTarget"))
                            .Select(d => d.Target!.Value)
                            .Order()
                            .ToArray();
                        if (indirectTargets.Length > 0)
                        {
                            var audit = NeJumpTableAnalyzer.Analyze(imageBytes, executable, fn.Instructions, original.Address);
                            // The analyzer must resolve the table, and its distinct sorted entry
                            // targets must equal the discovered set exactly; an extra or missing
                            // target fails.
                            if (!audit.Resolved || !audit.Entries.Select(e => e.Target).Distinct().Order().SequenceEqual(indirectTargets))
                                throw Unsupported("indexed call target set mismatch");
                            // Each target must be a discovered function, because Single throws
                            // otherwise; the record also carries the index computation, the table
                            // base offset and the entry count.
                            transfer = new(distance, indirectTargets.Select(t => new IrIndirectTarget(t.SegmentIndex, t.Offset, null, graph.Functions.Single(f => f.Address == t).Name)).ToArray(), audit.IndexComputation, audit.TableBase!.Value.Offset, audit.Entries.Count);
                        }
                        else
                        {
                        // Otherwise exactly one IndirectFarCall or IndirectNearCall edge must give
                        // a single internal target.
                        var target = fn.Dependencies.SingleOrDefault(d =>
                            d.Site == original.Address &&
                            (d.Kind is "IndirectFarCall" or "IndirectNearCall"))?.Target
                            ?? throw Unsupported("indirect call has no approved internal target set");
                        // The pointer is read through CS from this segment and through any other
                        // segment register from the automatic data segment, at the instruction's
                        // 16-bit displacement.
                        var pointer = new NeBinaryAddress(
                            ins.MemorySegment == Register.CS ? segment.Index : executable.NeHeader.AutoDataSegment,
                            (ushort)ins.MemoryDisplacement64);
                        var relocation = executable.Relocations.SingleOrDefault(r =>
                                r.SourceSegmentIndex == pointer.SegmentIndex && r.SourceOffsets.Contains(pointer.Offset));
                        // The pointer's memory must carry a supported, non-additive relocation
                        // that points exactly at the edge's target segment and offset.
                        if (relocation is null || relocation.Additive || !relocation.Supported ||
                            relocation.TargetSegmentIndex != target.SegmentIndex ||
                            relocation.TargetOffset != target.Offset)
                            throw Unsupported("indirect call target disagrees with relocation evidence");
                        transfer = new(distance,
                            [new(target.SegmentIndex, target.Offset, null,
                                graph.Functions.Single(f => f.Address == target).Name)],
                            "Validated NE pointer relocation");
                        }
                        }
                    }
                }
                else if (ins.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
                {
                    // A near branch that lands on an instruction of this function becomes a label
                    // operand; every other branch is treated as a transfer into another function.
                    if (ins.Op0Kind == OpKind.NearBranch16 && fn.Instructions.Any(i => i.Address.Offset == ins.NearBranch16))
                        operands.Add(new("Label", Label(ins.NearBranch16)));
                    else
                    {
                        // Requires a TailTransfer or FarTailTransfer edge; a conditional branch
                        // leaving the function also takes this path and keeps its branch
                        // condition.
                        var target = fn.Dependencies.SingleOrDefault(d => d.Site == original.Address &&
                            (d.Kind is "TailTransfer" or "FarTailTransfer"))?.Target ?? throw Unsupported("tail transfer has no verified target");
                        // For a near tail, the edge target must be the same segment at the decoded
                        // branch offset.
                        if (ins.Op0Kind == OpKind.NearBranch16 && target != new NeBinaryAddress(segment.Index, ins.NearBranch16)) throw Unsupported("tail target mismatch");
                        // For a far tail, some internal, supported, non-additive fixup must name
                        // the target segment, with the offset taken from the fixup for type 3 or
                        // from the instruction for type 2.
                        if (ins.Op0Kind == OpKind.FarBranch16 && !fixes.Any(r =>
                                r.Supported && !r.Additive && r.Import is null &&
                                r.TargetSegmentIndex == target.SegmentIndex &&
                                (r.RawAddressType == 3 ? r.TargetOffset == target.Offset :
                                 r.RawAddressType == 2 && ins.FarBranch16 == target.Offset)))
                            throw Unsupported("far tail relocation mismatch");
                        operation = "TAIL";
                        distance = ins.Op0Kind == OpKind.FarBranch16 ? CallDistance.Far : CallDistance.Near;
                        operands.Add(new("Symbol", graph.Functions.Single(f => f.Address == target).Name));
                        // The transfer repeats the target's function name taken from the symbol
                        // operand just added.
                        transfer = new(distance, [new(target.SegmentIndex, target.Offset, null, operands[0].Text)], "Original direct tail transfer");
                    }
                }
                else if (ins.FlowControl == FlowControl.IndirectBranch && auditInstruction.HasValue)
                {
                    // A lone-instruction audit lowers an indirect jump without checking its
                    // targets, near unless it uses a 32-bit memory pointer.
                    operation = "DYNAMICJMP";
                    distance = ins.Code == Code.Jmp_m1616 ? CallDistance.Far : CallDistance.Near;
                    operands.Add(Op(0));
                }
                else if (ins.FlowControl == FlowControl.IndirectBranch)
                {
                    // An IndirectTailTransfer edge marks a jump through a relocated pointer into
                    // another function.
                    var tailTarget = fn.Dependencies.SingleOrDefault(d =>
                        d.Site == original.Address &&
                        d.Kind == "IndirectTailTransfer")?.Target;
                    if (tailTarget is { } directTarget)
                    {
                        var pointerSegment = ins.MemorySegment == Register.CS
                            ? segment.Index : executable.NeHeader.AutoDataSegment;
                        // The relocation is looked up at the displacement in CS's own segment or
                        // in the automatic data segment, chosen the same way as for indirect
                        // calls.
                        var relocation = executable.Relocations.SingleOrDefault(r =>
                            r.SourceSegmentIndex == pointerSegment &&
                            r.SourceOffsets.Contains((ushort)ins.MemoryDisplacement64));
                        // Only a plain displacement address is accepted, with no base or index
                        // register, and its relocation must point exactly at the edge's target.
                        if (ins.MemoryBase != Register.None || ins.MemoryIndex != Register.None ||
                            relocation is not { Supported: true, Additive: false } ||
                            relocation.TargetSegmentIndex != directTarget.SegmentIndex ||
                            relocation.TargetOffset != directTarget.Offset)
                            throw Unsupported("unverified indirect tail pointer");
                        operation = "TAIL";
                        distance = ins.Code == Code.Jmp_m1616 ? CallDistance.Far : CallDistance.Near;
                        operands.Add(Op(0));
                        transfer = new(distance,
                            [new(directTarget.SegmentIndex, directTarget.Offset, null,
                                graph.Functions.Single(f => f.Address == directTarget).Name)],
                            "NE relocation-backed indirect tail");
                    }
                    else
                    {
                    // Otherwise the jump is treated as an in-function jump table, which must match
                    // the resolved JumpTableTarget edges.
                    var jump = NeJumpTableAnalyzer.Analyze(imageBytes, executable, fn.Instructions, original.Address);
                    var discovered = fn.Dependencies.Where(d => d.Site == original.Address && d.Kind == "JumpTableTarget" && d.Resolved)
                        .Select(d => d.Target!.Value).Order().ToArray();
                    var audited = jump.Entries.Select(e => e.Target).Distinct().Order().ToArray();
                    // Every audited target must also be an instruction of this function, since
                    // DISPATCH targets are emitted as labels rather than function symbols.
                    if (!jump.Resolved || !audited.SequenceEqual(discovered) || audited.Any(t => fn.Instructions.All(i => i.Address != t)))
                        throw Unsupported("indirect branch lacks a complete verified target set");
                    operation = "DISPATCH";
                    distance = CallDistance.Near;
                    operands.Add(Op(0));
                    // Dispatch targets carry labels and no function name, so the indirect-transfer
                    // contract pass at the end skips them.
                    transfer = new(distance, audited.Select(t => new IrIndirectTarget(t.SegmentIndex, t.Offset, Label(t.Offset), null)).ToArray(), jump.IndexComputation, jump.TableBase!.Value.Offset, jump.Entries.Count);
                    }
                }
                else if (_stringOperations.Contains(operation))
                {
                    // String instructions keep no operands; their width comes from the mnemonic
                    // below, and they must use their default segments.
                    if (ins.SegmentPrefix != Register.None) throw Unsupported("string segment overrides are not supported by the current native string helper");
                }
                else
                {
                    // Any other instruction may not carry a repeat prefix and has every decoded
                    // operand converted by Op.
                    if (repeat != RepeatPrefix.None) throw Unsupported("repeat prefix requires a supported string form");
                    for (var i = 0; i < ins.OpCount; i++) operands.Add(Op(i));
                }
                // Outside control transfers, every relocation touching the instruction must be an
                // internal, supported, non-additive type 2 fixup on a two-byte immediate, which Op
                // turns into a selector symbol.
                if (!terminal && fixes.Any(r => !(r.RawAddressType == 2 && r.Import is null && r.Supported && !r.Additive &&
                        r.SourceOffsets.Any(o => o == original.Address.Offset + constants.ImmediateOffset) &&
                        constants.ImmediateSize == 2)))
                    throw Unsupported("instruction relocation is not a supported symbolic selector immediate");

                // Width comes from the first operand that has one; a string operation with no
                // operands uses its suffix, e.g. MOVSB gives Byte and STOSW gives Word.
                RegisterWidth? width = operands.Select(o => o.Width).FirstOrDefault(w => w is not null);
                if (width is null && _stringOperations.Contains(operation))
                    width = operation.EndsWith('B') ? RegisterWidth.Byte : RegisterWidth.Word;
                // Written flags include flags the instruction explicitly clears or sets, and
                // undefined flags are kept separately.
                var semantics = new InstructionSemantics(width, Flags(ins.RflagsRead),
                    Flags(ins.RflagsWritten | ins.RflagsCleared | ins.RflagsSet))
                { UndefinedFlags = Flags(ins.RflagsUndefined), ConditionalEffects =
                    operation is "SHL" or "SHR" or "SAR" or "RCL" or "RCR"
                    ? "Effects depend on masked/effective count; count zero preserves all flags; OF defined only for count one."
                    : _stringOperations.Contains(operation) ? "Index direction follows DF; REP with CX=0 performs no accesses or flag writes; compare repeat stops on ZF." : null };
                // Both the possibly rewritten operation and the decoded mnemonic are stored,
                // together with the original text, offset, length, prefix hex and operand kinds,
                // so each IR instruction can be traced back to its bytes.
                instructions.Add(new IrInstruction(operation, operands, source, original.Text, original.Address.Offset, ins.Length, semantics, ins.Mnemonic.ToString().ToUpperInvariant(), distance, pop, repeat, branchCondition)
                { IndirectTransfer = transfer, BinarySource = new(
                    segment.Index, original.Address.Offset, original.BytesHex,
                    ins.Code.ToString(), Convert.ToHexString(bytes.AsSpan(0, prefix)),
                    Enumerable.Range(0, ins.OpCount).Select(ins.GetOpKind).Select(k => k.ToString()).ToArray()) });

                // Local factory shared by every check for this instruction, so each refusal names
                // the address, decoded code and original bytes.
                NotSupportedException Unsupported(string reason) =>
                    new($"Binary IR at {original.Address}, {ins.Code}: {reason}. Original bytes {original.BytesHex}.");

                // Converts decoded operand index into IR: registers, 8086 memory references, or
                // immediates, with relocated selector immediates turned into symbols.
                IrOperand Op(int index)
                {
                    var opKind = ins.GetOpKind(index);
                    if (opKind == OpKind.Register)
                    {
                        var register = ins.GetOpRegister(index);
                        // The register must have a member of the same name in X86Register.
                        if (!Enum.TryParse<X86Register>(register.ToString(), out var x86Register))
                            throw Unsupported($"register {register} is unsupported");
                        return new("Register", register.ToString(), OperandWidth(register.GetSize()), null, x86Register, null);
                    }
                    if (opKind == OpKind.Memory)
                    {
                        var baseRegister = AddressRegister(ins.MemoryBase);
                        var indexRegister = AddressRegister(ins.MemoryIndex);
                        // Only base/index pairs legal in 8086 addressing, with scale 1, are
                        // accepted.
                        if (!EffectiveAddress.IsLegal8086Addressing(baseRegister, indexRegister) || ins.MemoryIndexScale != 1)
                            throw Unsupported("addressing mode is not an 8086 effective address");
                        var memorySize = ins.MemorySize.GetSize();
                        // LEA reports no memory size, so its operand is given word width instead
                        // of failing the size check.
                        var operandWidth = memorySize == 0 && operation == "LEA" ? RegisterWidth.Word : OperandWidth(memorySize);
                        var reference = new MemoryReference(original.Text, operandWidth, ins.MemorySegment.ToString(),
                            baseRegister, indexRegister, (short)(ushort)ins.MemoryDisplacement64, null, ins.SegmentPrefix != Register.None);
                        return new("Memory", original.Text, operandWidth, reference, null, null);
                    }
                    (long immediate, RegisterWidth immediateWidth) = opKind switch
                    {
                        OpKind.Immediate8 => ((long)ins.Immediate8, RegisterWidth.Byte),
                        OpKind.Immediate16 => ((long)ins.Immediate16, RegisterWidth.Word),
                        OpKind.Immediate32 => ((long)ins.Immediate32, RegisterWidth.Dword),
                        OpKind.Immediate8to16 => ((long)ins.Immediate8to16, RegisterWidth.Word),
                        OpKind.Immediate8to32 => ((long)ins.Immediate8to32, RegisterWidth.Dword),
                        _ => throw Unsupported($"operand kind {opKind} is unsupported")
                    };
                    // If an internal type 2 fixup covers this immediate, the operand becomes a
                    // selector symbol instead of a number.
                    var selector = fixes.SingleOrDefault(r => r.RawAddressType == 2 && r.Import is null &&
                        r.SourceOffsets.Contains((ushort)(original.Address.Offset + constants.ImmediateOffset)));
                    // A fixup with no target segment index leaves the plain immediate value in
                    // place.
                    if (selector?.TargetSegmentIndex is { } selectorSegment)
                        return new("Symbol", SelectorSymbol(selectorSegment), RegisterWidth.Word, null, null, null);
                    return new("Immediate", immediate.ToString(CultureInfo.InvariantCulture), immediateWidth, null, null, immediate);
                }

                X86Register? AddressRegister(Register register)
                {
                    // Register.None means the address has no base or index and maps to null.
                    if (register == Register.None) return null;
                    if (!Enum.TryParse<X86Register>(register.ToString(), out var x86Register))
                        throw Unsupported($"address register {register} is unsupported");
                    return x86Register;
                }

                // Only 1-, 2- and 4-byte operands are accepted.
                RegisterWidth OperandWidth(int size) => size switch
                {
                    1 => RegisterWidth.Byte,
                    2 => RegisterWidth.Word,
                    4 => RegisterWidth.Dword,
                    _ => throw Unsupported($"operand size {size} bytes is unsupported")
                };
            }
            // A lone-instruction audit records no segment name or pop count and skips the
            // return-contract check; its entry distance is Near only if the first exit tuple says
            // Near, and Far otherwise.
            if (auditInstruction.HasValue)
            {
                functions.Add(new IrFunction(
                    fn.Name,
                    instructions,
                    null,
                    FunctionVariant.Default,
                    null,
                    null,
                    Array.Empty<IrArgument>(),
                    null,
                    exits.FirstOrDefault().Distance == CallDistance.Near ? CallDistance.Near : CallDistance.Far,
                    false,
                    null)
                {
                    ExplicitFrame = true,
                    OriginalSegmentIndex = fn.Address.SegmentIndex,
                    OriginalOffset = fn.Address.Offset
                });
                continue;
            }
            // A function with no RET of its own takes the return contracts of the functions it
            // tail-transfers into, read from the first opcode byte of each of their returns.
            if (exits.Count == 0)
                foreach (var dependency in fn.Dependencies.Where(d => d.Kind is "TailTransfer" or "FarTailTransfer" or "IndirectTailTransfer"))
                    foreach (var inherited in graph.Functions.Single(f => f.Address == dependency.Target).Instructions
                        .Where(i => i.FlowControl == "Return"))
                    {
                        // The opcode selects near or far and whether a pop word follows, e.g.
                        // "CA0400" adds (Far, 4) and "C3" adds (Near, 0); a return whose first
                        // byte is a prefix adds nothing.
                        var opcode = Convert.FromHexString(inherited.BytesHex)[0];
                        if (opcode is 0xc2 or 0xc3 or 0xca or 0xcb)
                            exits.Add((opcode is 0xca or 0xcb ? CallDistance.Far : CallDistance.Near,
                                opcode is 0xc2 or 0xca ? BitConverter.ToUInt16(Convert.FromHexString(inherited.BytesHex), 1) : (ushort)0));
                    }
            // At least one return must be known, and all returns must agree on near or far.
            if (exits.Count == 0 || exits.Select(e => e.Distance).Distinct().Count() != 1)
                throw new NotSupportedException($"Binary function {fn.Address} has no established consistent near/far return contract.");
            // The pop count is recorded only when every return pops the same amount; if they
            // differ it is null.
            functions.Add(new IrFunction(
                fn.Name,
                instructions,
                null,
                FunctionVariant.Default,
                null,
                null,
                Array.Empty<IrArgument>(),
                fn.Address.SegmentIndex.ToString(),
                exits[0].Distance,
                false,
                exits.Select(e => e.Pop).Distinct().Count() != 1 ? null : (ushort?)exits[0].Pop)
            {
                ExplicitFrame = true,
                OriginalSegmentIndex = fn.Address.SegmentIndex,
                OriginalOffset = fn.Address.Offset
            });
        }
        // A single-instruction module has no full functions, so the cross-function checks are
        // skipped.
        if (auditInstruction.HasValue)
            return new IrModule("NE:diagnostic-only:" + executable.Sha256, functions);

        // Each direct call must use the callee's entry distance; calls to names outside the
        // module, such as imports or rejected functions, are skipped.
        foreach (var fn in functions)
        {
            foreach (var call in fn.Instructions.Where(i => i.Operation == "CALL" && i.Operands[0].Kind == "Symbol"))
            {
                var target = functions.SingleOrDefault(f => f.Name == call.Operands[0].Text);
                if (target is not null && target.EntryDistance != call.CallDistance)
                    throw new InvalidDataException($"Binary call at {call.Source!.File}: {call.CallDistance} transfer disagrees with {target.Name} return distance {target.EntryDistance}.");
            }
        }

        // Named indirect and tail targets are checked against their callees; dispatch labels have
        // no function name and are skipped.
        foreach (var fn in functions)
            foreach (var indirect in fn.Instructions.Where(i => i.IndirectTransfer is not null &&
                (i.Operation is "CALL" or "TAIL")))
            foreach (var target in indirect.IndirectTransfer!.Targets.Where(t => t.Function is not null))
            {
                var callee = functions.SingleOrDefault(f => f.Name == target.Function);
                // A near-returning function may not tail-transfer into another segment.
                if (indirect.Operation == "TAIL" && fn.EntryDistance == CallDistance.Near &&
                    target.SegmentIndex != fn.OriginalSegmentIndex)
                    throw new NotSupportedException("Cross-segment tail with near return requires a different caller CS contract.");
                // A tail target must return like the caller itself, while an indirect call target
                // must match the call's distance; a target that was not lowered fails.
                if (callee is null || callee.EntryDistance !=
                    (indirect.Operation is "TAIL" ? fn.EntryDistance : indirect.CallDistance))
                    throw new InvalidDataException($"Indirect/tail return contract mismatch at {indirect.Source!.File}.");
            }

        // The module is named after the executable hash, so it is tied to the exact image the
        // graph was checked against.
        return new IrModule("NE:" + executable.Sha256, functions);
    }
    /// <summary>
    /// Maps decoder flag bits to CPU flags in a fixed order; flags outside these seven are dropped.
    /// </summary>
    private static IReadOnlyList<CpuFlag> Flags(RflagsBits bits) => new[] {
        (RflagsBits.CF, CpuFlag.Carry), (RflagsBits.PF, CpuFlag.Parity), (RflagsBits.AF, CpuFlag.AuxiliaryCarry),
        (RflagsBits.ZF, CpuFlag.Zero), (RflagsBits.SF, CpuFlag.Sign), (RflagsBits.OF, CpuFlag.Overflow),
        (RflagsBits.DF, CpuFlag.Direction),
    }.Where(pair => (bits & pair.Item1) != 0).Select(pair => pair.Item2).ToArray();
    /// <summary>
    /// Labels use four uppercase hex digits of the segment offset.
    /// </summary>
    private static string Label(int offset) => $"L_{offset:X4}";
    /// <summary>
    /// Only the listed conditional jumps, JCXZ and LOOP get a condition; every other mnemonic,
    /// including LOOPE and LOOPNE, maps to None.
    /// </summary>
    private static BranchCondition Condition(string mnemonic) => mnemonic switch
    {
        "JE" => BranchCondition.Equal, "JNE" => BranchCondition.NotEqual,
        "JB" => BranchCondition.Below, "JAE" => BranchCondition.AboveOrEqual,
        "JA" => BranchCondition.Above, "JBE" => BranchCondition.BelowOrEqual,
        "JL" => BranchCondition.Less, "JLE" => BranchCondition.LessOrEqual,
        "JG" => BranchCondition.Greater, "JGE" => BranchCondition.GreaterOrEqual,
        "JS" => BranchCondition.Sign, "JNS" => BranchCondition.NotSign,
        "JO" => BranchCondition.Overflow, "JNO" => BranchCondition.NotOverflow,
        "JCXZ" => BranchCondition.CounterZero, "LOOP" => BranchCondition.Loop,
        _ => BranchCondition.None,
    };
    /// <summary>
    /// String operations lowered without operands; membership is checked against uppercase
    /// mnemonics with ordinal comparison.
    /// </summary>
    private static readonly HashSet<string> _stringOperations = new(StringComparer.Ordinal)
    { "MOVSB", "MOVSW", "LODSB", "LODSW", "STOSB", "STOSW", "SCASB", "CMPSB", "CMPSW" };
}
