/*
 * Compiles a 16-bit NE executable's discovered control flow into one AMD64 code artifact and a
 * report. Compile runs discovery, gives each segment a selector, binds imports, and records every
 * reachable original address with its reasons. It then classifies each block's terminator as a
 * control site, and only after that emits one native body per entry address. Each body runs the
 * rest of its block and ends in a FLOW transfer naming the original continuation. Bodies that fail
 * to build become fault bodies and rejections. The bodies are padded to 16 bytes, concatenated,
 * and their relocations shifted by each body's offset.
 */
using System.Globalization;
using System.Security.Cryptography;
using Iced.Intel;
using Translator.Analysis;
using Translator.Binary;
using Translator.CodeGen;
using Translator.IR;
using Translator.Transform;
using Win16_Runtime;
using System;
using System.Linq;

namespace Translator.Linker;

public static class NeWholeProgramControlCompiler
{
    /// <summary>
    /// Offset only, so labels are unique only within one segment.
    /// </summary>
    private static string Label(NeBinaryAddress a) => $"L_{a.Offset:X4}";
    /// <summary>
    /// Carries the segment as well as the offset, so symbols stay unique across segments: segment
    /// 2, offset 0x10 gives "flow_0002_0010".
    /// </summary>
    private static string Symbol(NeBinaryAddress a) => $"flow_{a.SegmentIndex:X4}_{a.Offset:X4}";
    /// <summary>
    /// Segment fills the high 16 bits: segment 2, offset 0x10 packs to 0x00020010.
    /// </summary>
    private static uint Pack(Win16CodeAddress a) => ((uint)a.Segment << 16) | a.Offset;
    /// <summary>
    /// Source location used when Flow is given no source instruction.
    /// </summary>
    private static readonly SourceLocation _synthetic = new("NE:control-link", 0);
    /// <summary>
    /// Keeps the value both as invariant decimal text and as the raw number, so packed 0x00020010
    /// appears as "131088".
    /// </summary>
    internal static IrOperand DwordImmediate(uint value) => new("Immediate", value.ToString(CultureInfo.InvariantCulture),RegisterWidth.Dword, null,null, value);
    /// <summary>
    /// Keeps source fields but clears prefix, condition, cleanup and indirect target, making the
    /// transfer unconditional.
    /// </summary>
    internal static IrInstruction Flow(ushort form, IrOperand operand, IrInstruction? source=null,
        CallDistance distance = CallDistance.Unspecified) =>(source??new IrInstruction("FLOW",[operand],_synthetic,
        "Native original-address transfer")) with
            { Operation = "FLOW", Operands=[operand], ReturnCleanup=null, ControlEffect=(NativeControlEffect)form,CallDistance=distance, IndirectTransfer=null,
            Prefix = RepeatPrefix.None, Condition = BranchCondition.None };
    /// <summary>
    /// The operand is only the target offset, narrowed to Word width; the target's segment is not
    /// carried.
    /// </summary>
    internal static IrInstruction JumpTo(NeBinaryAddress target)=>
        Flow((ushort)NativeControlEffect.NearJump,DwordImmediate(target.Offset) with{Width=RegisterWidth.Word},distance:CallDistance.Near);

    /// <summary>
    /// Import bindings live in one selector that neither the loader (0x1000 upwards by 8) nor the
    /// runtime (0xF000, 0xF100, 0xF200, 0xFFF8) uses; each import takes four offset bytes.
    /// </summary>
    private const ushort ImportSelector = 0xF300;

    /// <summary>
    /// Compiles every discovered block of the NE image into one AMD64 artifact whose blocks end in
    /// a FLOW transfer to Win16ProgramControl. A continuation that cannot be lowered becomes a
    /// fault body and a rejection; an unresolved static target only clears AllStaticTargetsResolved.
    /// </summary>
    public static NeWholeProgramControlArtifact Compile(byte[] bytes, NeVerifiedSymbols? symbols = null)
    {
        // Discovery and the executable reader both parse the same bytes; discovery supplies graph,
        // blocks and roots, the reader supplies segments and relocations.
        ArgumentNullException.ThrowIfNull(bytes);
        var discovery = NeWholeProgramDiscoveryBuilder.Build(bytes, symbols);
        var executable = new NeExecutableReader().Read(bytes);
        var graph = discovery.Graph;
        var load = new NeLoadOptions();
        var selectors = executable.Segments.ToDictionary(s => s.Index,
            s => checked((ushort)(load.FirstSelector + (s.Index - 1) * load.SelectorStride)));
        // Maps an original segment:offset to its runtime selector:offset; a segment index missing
        // from the executable throws.
        Win16CodeAddress Runtime(NeBinaryAddress a) => new(selectors[a.SegmentIndex], a.Offset);

        // One binding per import identity; constants take their contract value instead.
        var imports = new List<NeControlImport>();
        // Only supported relocations with an import are kept; the first of each identity wins, and
        // ordinal ordering makes slot numbering deterministic.
        foreach (var import in executable.Relocations.Where(r => r.Supported && r.Import is not null).Select(r => r.Import!)
                     .GroupBy(i => i.Identity, StringComparer.Ordinal).Select(g => g.First()).OrderBy(i => i.Identity, StringComparer.Ordinal))
        {
            var status = NeImportResolver.Classify(import).Support.ToString();
            // A constant export gets segment 0 with the constant as offset; any other import gets
            // slot k × 4 at ImportSelector, where k counts non-constant imports already added, so
            // the third gets offset 8.
            imports.Add(Win16ExportContracts.Find(import) is { Kind: "Constant", ConstantValue: { } constant }
                ? new NeControlImport(import, new Win16CodeAddress(0, constant), status) { Kind = "Constant", ConstantValue = constant }
                : new NeControlImport(import, new Win16CodeAddress(ImportSelector, checked((ushort)(imports.Count(i => i.Kind != "Constant") * 4))), status));
        }
        // Identities are already unique, so this dictionary cannot collide.
        var importByIdentity = imports.ToDictionary(i => i.Import.Identity, StringComparer.Ordinal);

        // Keyed by original address; a duplicate address would make ToDictionary throw.
        var instructions = discovery.Instructions.ToDictionary(i => i.Original.Address);
        // Every instruction maps to its block and position, so a target inside a block still
        // compiles from that instruction onwards.
        var positions = new Dictionary<NeBinaryAddress, (NeWholeProgramBlock Block, int Index)>();
        foreach (var block in discovery.BasicBlocks)
            for (var i = 0; i < block.Instructions.Count; i++) positions[block.Instructions[i]] = (block, i);
        // True only for segments 1..Count that are not data and offsets below the file-backed
        // length, so a segment's zero-filled tail is not code.
        bool IsCode(NeBinaryAddress a) => a.SegmentIndex >= 1 && a.SegmentIndex <= executable.Segments.Count &&
            !executable.Segments[a.SegmentIndex - 1].IsData && a.Offset < executable.Segments[a.SegmentIndex - 1].FileLength;

        // Sorted, so entries are later compiled and laid out in address order; each address
        // gathers a set of reasons joined into its entry record.
        var reasons = new SortedDictionary<NeBinaryAddress, SortedSet<string>>();
        void Reason(NeBinaryAddress a, string why)
        {
            if (!reasons.TryGetValue(a, out var set)) reasons.Add(a, set = new(StringComparer.Ordinal));
            set.Add(why);
        }
        if (discovery.Startup is { } startup) Reason(startup, "InitialCsIp");
        foreach (var root in discovery.Roots)
            Reason(root.Address, root.Evidence.Any(e => e.StartsWith("ApiCallback:", StringComparison.Ordinal)) ? "CallbackRoot" : "Root");
        // Every block start is an entry even without another reason.
        foreach (var block in discovery.BasicBlocks) Reason(block.Address, "Block");

        // Sites and targets are found from each block's terminator first, so that the entry set is
        // complete before any body is generated.
        var sites = new Dictionary<NeBinaryAddress, NeControlSite>();
        // Only resolved indirect transfers are kept, keyed by their site address.
        var tables = discovery.IndirectTransfers.Where(t => t.Resolved).ToDictionary(t => t.Site);
        foreach (var block in discovery.BasicBlocks)
        {
            // The block's terminator is always its last instruction.
            var last = instructions[block.Instructions[^1]].Original;
            var decoded = Decode(last);
            var edges = block.Successors;
            // Address right after the terminator; the ushort cast wraps past 0xFFFF.
            var next = new NeBinaryAddress(last.Address.SegmentIndex, (ushort)(last.Address.Offset + last.Size));
            // Fallthrough edges are dropped, so targets and importTargets hold only real
            // transfers.
            var transfers = edges.Where(e => e.Kind is not ("Fallthrough" or "PossibleInterruptReturn")).ToArray();
            var targets = transfers.Where(e => e.Target is not null).Select(e => e.Target!.Value).Distinct().Order().ToArray();
            var importTargets = transfers.Where(e => e.Import is not null).Select(e => e.Import!.Identity).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            var kind = string.Join("+", transfers.Select(e => e.Kind).Distinct());
            // With no targets, All returns true, so validity then hinges on target counts.
            var valid = targets.All(IsCode);
            // Records at most one site per terminator address; a later call for the same address
            // replaces it.
            void Site(string form, string resolution, bool resolved, bool dynamic = false, bool verified = false) =>
                sites[last.Address] = new NeControlSite(last.Address, form, kind, targets, importTargets, resolution, resolved, dynamic, verified);
            switch (decoded.FlowControl)
            {
                // The block ends on a non-transfer instruction, so only its fallthrough is marked
                // as an entry.
                case FlowControl.Next:
                    Reason(next, "Fallthrough");
                    break;
                case FlowControl.Interrupt:
                    // Only INT imm8 resolves as an interrupt service; other interrupt forms such
                    // as INT3 or INTO are recorded unsupported.
                    Site("Interrupt", decoded.Code == Code.Int_imm8 ? "InterruptService" : "UnsupportedControlEffect", decoded.Code == Code.Int_imm8);
                    Reason(next, "InterruptReturn");
                    break;
                case FlowControl.ConditionalBranch:
                    // Resolved only with exactly one non-fallthrough target lying in code; zero or
                    // several targets leave the site unresolved.
                    Site("NearJump", targets.Length == 1 && valid ? "StaticTarget" : "Unresolved", targets.Length == 1 && valid);
                    foreach (var target in targets) Reason(target, "BranchTarget");
                    Reason(next, "Fallthrough");
                    break;
                case FlowControl.UnconditionalBranch or FlowControl.Call:
                    var call = decoded.FlowControl == FlowControl.Call;
                    // Far only for a direct ptr16:16 operand.
                    var far = decoded.Op0Kind == OpKind.FarBranch16;
                    // Internal and import targets count together, so a far call with one import
                    // and no internal target resolves as ImportTarget.
                    var single = targets.Length + importTargets.Length == 1 && valid;
                    Site((far ? "Far" : "Near") + (call ? "Call" : "Jump"), single ? importTargets.Length == 1 ? "ImportTarget" : "StaticTarget" : "Unresolved", single);
                    foreach (var target in targets) Reason(target, call ? "CallTarget" : "BranchTarget");
                    if (call) Reason(next, "ReturnAddress");
                    break;
                case FlowControl.IndirectBranch or FlowControl.IndirectCall:
                    var indirectCall = decoded.FlowControl == FlowControl.IndirectCall;
                    var farPointer = decoded.Code is Code.Call_m1616 or Code.Jmp_m1616;
                    // A table needs both a table-kind edge and a resolved indirect transfer at
                    // this site.
                    var table = transfers.Any(e => e.Kind is "JumpTableTarget" or "IndexedNearCallTarget") && tables.ContainsKey(last.Address);
                    var pointer = !table && targets.Length + importTargets.Length == 1 && valid;
                    // Both table and pointer sites pass true for resolved and verified; a site
                    // that is neither is marked dynamic instead.
                    Site((farPointer ? "Far" : "Near") + (indirectCall ? "Call" : "Jump"), table ? "VerifiedTargetSet" : pointer ? "RelocationPointer" : "DynamicResolver",
                        table || pointer, !table && !pointer, table || pointer);
                    foreach (var target in targets) Reason(target, table ? "JumpTableTarget" : indirectCall ? "CallTarget" : "BranchTarget");
                    if (indirectCall) Reason(next, "ReturnAddress");
                    break;
                case FlowControl.Return:
                    // Only 16-bit near and far returns, with or without a pop count, are
                    // supported; other return forms are recorded unsupported.
                    var supported = decoded.Code is Code.Retnw or Code.Retnw_imm16 or Code.Retfw or Code.Retfw_imm16;
                    Site(decoded.Code is Code.Retfw or Code.Retfw_imm16 ? "FarReturn" : "NearReturn", supported ? "RuntimeReturnFrame" : "UnsupportedControlEffect", supported);
                    break;
                default:
                    Site("Unsupported", "UnsupportedControlEffect", false);
                    break;
            }
        }
        // Targets outside file-backed code have no entry; their sites stay unresolved.
        var entryAddresses = reasons.Keys.Where(IsCode).ToArray();
        // Every entry symbol maps to its runtime selector:offset for symbol resolution during code
        // generation.
        var lookup = entryAddresses.ToDictionary(Symbol, Runtime, StringComparer.Ordinal);
        // Non-constant imports are added under "import:" plus identity, the same key indirect
        // transfers use.
        foreach (var import in imports.Where(i => i.Kind != "Constant")) lookup["import:" + import.Import.Identity] = import.RuntimeAddress;
        // Selector symbols map to numeric selectors so a relocated segment operand can be bound.
        var segmentBindings = selectors.ToDictionary(s => NeBinaryIrBuilder.SelectorSymbol(s.Key), s => (int)s.Value, StringComparer.Ordinal);
        // Set form of the entries, used in Body to decide whether a target can be jumped to.
        var entrySet = entryAddresses.ToHashSet();

        // Whole-region audits are tried first; a region whose audit fails falls back to
        // single-instruction audits.
        var builder = new NeBinaryIrBuilder();
        // Caches each region's lowering, including an empty map after a failed audit, so a failing
        // region is audited only once.
        var regionIr = new Dictionary<NeBinaryAddress, Dictionary<ushort, IrInstruction>>();
        Dictionary<ushort, IrInstruction> Region(NeBinaryAddress region)
        {
            if (regionIr.TryGetValue(region, out var map)) return map;
            try
            {
                // LABEL and address-less instructions are dropped and the rest keyed by offset; a
                // duplicate offset throws ArgumentException, which the filter below catches.
                map = builder.AuditFunction(bytes, graph, region).Functions.Single().Instructions
                    .Where(i => i.Operation != "LABEL" && i.Address is not null).ToDictionary(i => (ushort)i.Address!.Value);
            }
            catch (Exception exception) when (exception is NotSupportedException or InvalidDataException or ArgumentException) { map = []; }
            regionIr.Add(region, map);
            return map;
        }
        IrInstruction Lower(NeWholeProgramInstruction item)
        {
            // Regions are tried in the instruction's order, and the first whose map holds this
            // offset wins.
            foreach (var region in item.RegionEntries)
                if (Region(region).TryGetValue(item.Original.Address.Offset, out var lowered)) return lowered;
            // Otherwise the instruction is audited alone against its first region; an unsupported
            // instruction with a relocated immediate uses the patched form, and any other failure
            // propagates.
            try { return builder.AuditInstruction(bytes, graph, item.RegionEntries[0], item.Original.Address); }
            catch (NotSupportedException) when (Relocated(item.Original) is { } patched) { return patched; }
        }
        // A relocated immediate takes the value the loader patches in: a constant export, an
        // import binding, an internal offset or the segment's selector symbol.
        IrInstruction? Relocated(NeInstructionInventory original)
        {
            // Re-decodes with IP set to the original offset so offsets and relative values match
            // the image.
            var decoder = Decoder.Create(16, new ByteArrayCodeReader(Convert.FromHexString(original.BytesHex)));
            decoder.IP = original.Address.Offset;
            var ins = decoder.Decode();
            var constants = decoder.GetConstantOffsets(ins);
            // Absolute offset of the immediate: MOV AX, imm16 at 0x0100 has its immediate at
            // offset 1, so site is 0x0101.
            var site = (ushort)(original.Address.Offset + constants.ImmediateOffset);
            // Collects this segment's relocations touching any byte of the instruction.
            var fixes = executable.Relocations.Where(r => r.SourceSegmentIndex == original.Address.SegmentIndex &&
                r.SourceOffsets.Any(o => o >= original.Address.Offset && o < original.Address.Offset + original.Size)).ToArray();
            // Requires exactly one supported, non-additive relocation, a 2-byte immediate, and
            // that relocation landing on the immediate; anything else declines.
            if (fixes is not [{ Supported: true, Additive: false } fix] || constants.ImmediateSize != 2 || !fix.SourceOffsets.Contains(site)) return null;
            // NE address type 5 patches a 16-bit offset and type 2 a segment selector; the match
            // picks the import or internal target.
            IrOperand? value = (fix.RawAddressType, fix.Import, fix.TargetSegmentIndex) switch
            {
                (5, { } import, _) => importByIdentity[import.Identity] is var bound && bound.ConstantValue is { } constant
                    ? Immediate(constant) : Immediate(bound.RuntimeAddress.Offset),
                (5, null, not null) => Immediate(fix.TargetOffset!.Value),
                (2, { } import, _) when importByIdentity[import.Identity].Kind != "Constant" => Immediate(importByIdentity[import.Identity].RuntimeAddress.Segment),
                (2, null, { } segment) => new("Symbol", NeBinaryIrBuilder.SelectorSymbol(segment), RegisterWidth.Word),
                _ => null
            };
            if (value is null) return null;
            var operands = new List<IrOperand>();
            // Operands are rebuilt one by one; any operand kind besides register, memory and
            // 16-bit immediate declines the rewrite.
            for (var i = 0; i < ins.OpCount; i++)
            {
                var opKind = ins.GetOpKind(i);
                // Registers are kept only when their Iced name also parses as an X86Register.
                if (opKind == OpKind.Register && Enum.TryParse<X86Register>(ins.GetOpRegister(i).ToString(), out var register))
                    operands.Add(new("Register", register.ToString(), Width(ins.GetOpRegister(i).GetSize()), null, register));
                else if (opKind == OpKind.Memory && Address(ins.MemoryBase, out var @base) && Address(ins.MemoryIndex, out var index))
                    operands.Add(new("Memory", original.Text, Width(ins.MemorySize.GetSize()), new MemoryReference(original.Text, Width(ins.MemorySize.GetSize()),
                        ins.MemorySegment.ToString(), @base, index, (short)(ushort)ins.MemoryDisplacement64, null, ins.SegmentPrefix != Register.None)));
                else if (opKind is OpKind.Immediate16) operands.Add(value);
                else return null;
            }
            // The operation name is the uppercased Iced mnemonic, with the original source fields
            // attached.
            return Source(original, ins, ins.Mnemonic.ToString().ToUpperInvariant()) with { Operands = operands };
            static IrOperand Immediate(ushort word) => new("Immediate", word.ToString(CultureInfo.InvariantCulture), RegisterWidth.Word, null, null, word);
            // Sizes 1 and 4 map to Byte and Dword; every other size, 2 included, maps to Word.
            static RegisterWidth Width(int size) => size == 1 ? RegisterWidth.Byte : size == 4 ? RegisterWidth.Dword : RegisterWidth.Word;
            // No register is accepted as a null result; a register whose name does not parse as
            // X86Register fails the operand.
            static bool Address(Register register, out X86Register? result)
            {
                result = null;
                if (register == Register.None) return true;
                if (!Enum.TryParse<X86Register>(register.ToString(), out var parsed)) return false;
                result = parsed; return true;
            }
        }

        // One body per entry: the rest of its block, ending in the FLOW that names its
        // continuation.
        List<IrInstruction> Body(NeBinaryAddress entry, ref NeInstructionInventory? current)
        {
            // An entry inside a block starts at its own position, so the body covers only the rest
            // of that block.
            var (block, start) = positions[entry];
            var body = new List<IrInstruction>();
            for (var n = start; n < block.Instructions.Count; n++)
            {
                var item = instructions[block.Instructions[n]];
                // Updated before each step so a thrown exception names the instruction being
                // lowered.
                current = item.Original;
                var ins = Decode(item.Original);
                // Uses the entry's segment, since every instruction of one block shares it.
                var next = new NeBinaryAddress(entry.SegmentIndex, (ushort)(item.Original.Address.Offset + item.Original.Size));
                // Only the block's last instruction sees successor edges; earlier ones get none.
                IReadOnlyList<NeControlFlowEdge> edges = n + 1 < block.Instructions.Count ? [] : block.Successors;
                var transfers = edges.Where(e => e.Kind is not ("Fallthrough" or "PossibleInterruptReturn")).ToArray();
                var source = Source(item.Original, ins, ins.Mnemonic.ToString().ToUpperInvariant());
                // A target that is null or not an entry becomes a FAULT that fires at run time,
                // not a rejection.
                IrInstruction To(NeBinaryAddress? target) => target is { } t && entrySet.Contains(t) ? JumpTo(t) : new IrInstruction("FAULT", [], source.Source, "Unresolved original target");
                // An import edge packs the import's bound address and an internal entry packs its
                // runtime selector:offset; segment 2 at selector 0x1008 with offset 0x10 gives
                // 0x10080010.
                IrInstruction Far(ushort form, NeControlFlowEdge? edge) => edge switch
                {
                    { Import: { } import } => Flow(form, DwordImmediate(Pack(importByIdentity[import.Identity].RuntimeAddress)), source, CallDistance.Far),
                    { Target: { } t } when entrySet.Contains(t) => Flow(form, DwordImmediate(Pack(Runtime(t))), source, CallDistance.Far),
                    _ => new IrInstruction("FAULT", [], source.Source, "Unresolved original target")
                };
                switch (ins.FlowControl)
                {
                    // A mid-block instruction is lowered as is; the block's last one also gets an
                    // explicit jump to the next address so the body ends in a transfer.
                    case FlowControl.Next:
                        body.Add(Lower(item));
                        if (n + 1 == block.Instructions.Count) body.Add(To(next));
                        break;
                    case FlowControl.Interrupt:
                        // Throwing here sends the entry to the rejection path.
                        if (ins.Code != Code.Int_imm8) throw new NotSupportedException($"Interrupt form {ins.Code} has no runtime service.");
                        body.Add(Lower(item)); body.Add(To(next));
                        break;
                    case FlowControl.ConditionalBranch:
                        // The branch is retargeted to a body-local label: fall through to the
                        // next-address jump, or take the label to the branch target; a branch at
                        // 0x0042 uses "T_L_0042".
                        var taken = "T_" + Label(item.Original.Address);
                        body.Add(Lower(item) with { Operands = [new IrOperand("Label", taken)] });
                        body.Add(To(next));
                        body.Add(new IrInstruction("LABEL", [new IrOperand("Label", taken)], source.Source, taken + ":"));
                        // SingleOrDefault throws when several ConditionalBranch edges exist, which
                        // also ends in a rejection.
                        body.Add(To(transfers.SingleOrDefault(e => e.Kind == "ConditionalBranch")?.Target));
                        break;
                    case FlowControl.UnconditionalBranch when ins.Op0Kind == OpKind.FarBranch16:
                        body.Add(Far((ushort)NativeControlEffect.FarJump, transfers.SingleOrDefault()));
                        break;
                    case FlowControl.UnconditionalBranch:
                        body.Add(To(transfers.SingleOrDefault()?.Target));
                        break;
                    case FlowControl.Call when ins.Op0Kind == OpKind.FarBranch16:
                        body.Add(Far((ushort)NativeControlEffect.FarCall, transfers.SingleOrDefault()));
                        break;
                    case FlowControl.Call:
                        // Near call FLOW carries only the callee's offset; the return address
                        // comes from the source fields.
                        body.Add(transfers.SingleOrDefault()?.Target is { } callee && entrySet.Contains(callee)
                            ? Flow((ushort)NativeControlEffect.NearCall, DwordImmediate(callee.Offset) with { Width = RegisterWidth.Word }, source, CallDistance.Near)
                            : new IrInstruction("FAULT", [], source.Source, "Unresolved original target"));
                        break;
                    case FlowControl.IndirectBranch or FlowControl.IndirectCall:
                        var call = ins.FlowControl == FlowControl.IndirectCall;
                        var far = ins.Code is Code.Call_m1616 or Code.Jmp_m1616;
                        // The operand comes from the single-instruction audit, and its failures
                        // reject the entry.
                        var operand = builder.AuditInstruction(bytes, graph, item.RegionEntries[0], item.Original.Address).Operands[0];
                        var form = (ushort)(far ? call ? NativeControlEffect.FarCall : NativeControlEffect.FarJump
                            : call ? NativeControlEffect.NearCall : NativeControlEffect.NearJump);
                        var distance = far ? CallDistance.Far : CallDistance.Near;
                        var flow = Flow(form, operand, source, distance);
                        // Internal targets pair their symbol with their address; imports pair
                        // their "import:" key with a default address.
                        var approved = transfers.Where(e => e.Target is { } t && entrySet.Contains(t)).Select(e => (Symbol(e.Target!.Value), e.Target!.Value))
                            .Concat(transfers.Where(e => e.Import is not null).Select(e => ("import:" + e.Import!.Identity, default(NeBinaryAddress))))
                            .Distinct().ToArray();
                        // A proven target set gates the transfer; anything else is resolved by the
                        // runtime against the bound entries.
                        if (sites[item.Original.Address].VerifiedTargetSet)
                            flow = flow with { IndirectTransfer = new IrIndirectTransfer(distance, approved.Select(a => new IrIndirectTarget(a.Item2.SegmentIndex, a.Item2.Offset, null!, a.Item1)).ToArray(),
                                sites[item.Original.Address].Resolution, tables.GetValueOrDefault(item.Original.Address)?.TableBase?.Offset, tables.GetValueOrDefault(item.Original.Address)?.Entries.Count) };
                        body.Add(flow);
                        break;
                    case FlowControl.Return when ins.Code is Code.Retnw or Code.Retnw_imm16 or Code.Retfw or Code.Retfw_imm16:
                        var farReturn = ins.Code is Code.Retfw or Code.Retfw_imm16;
                        body.Add(Flow((ushort)(farReturn ? NativeControlEffect.FarReturn : NativeControlEffect.NearReturn),
                            DwordImmediate(ins.OpCount == 0 ? 0u : ins.Immediate16), source, farReturn ? CallDistance.Far : CallDistance.Near));
                        break;
                    default:
                        // Any other control effect, IRET among them, is rejected here.
                        throw new NotSupportedException($"Control effect {ins.FlowControl} ({ins.Code}) has no whole-program lowering.");
                }
            }
            return body;
        }

        // Accumulators for the concatenated code, rebased relocations, symbol offsets, entry
        // records and rejections.
        var codeBytes = new List<byte>();
        var relocations = new List<MachineCodeRelocation>();
        var nativeEntries = new Dictionary<string, int>(StringComparer.Ordinal);
        var entries = new List<NeControlEntry>();
        var rejections = new List<NeControlRejection>();
        var compiledBlocks = 0;
        var sha = discovery.ExecutableSha256;
        // Entries arrive in sorted address order, so the layout is deterministic for a given
        // image.
        foreach (var entry in entryAddresses)
        {
            NeInstructionInventory? current = null;
            MachineCodeArtifact code;
            try
            {
                // An entry that is not the start of a discovered instruction is rejected at once.
                if (!positions.ContainsKey(entry)) throw new InvalidDataException("Original bytes at this target do not decode as a discovered instruction.");
                var body = Body(entry, ref current);
                // Lowering failures name their original instruction in the source location.
                current = null;
                try { code = Generate(body); }
                catch (UnsupportedInstructionException exception)
                {
                    // Finds the instruction whose location file is "NE:" plus its address, so the
                    // rejection names it.
                    current = instructions.Values.FirstOrDefault(i => exception.Location.File == $"NE:{i.Original.Address}")?.Original;
                    throw;
                }
                // Counts only entries whose real body was generated.
                compiledBlocks++;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Reported bytes are the failing instruction's hex, or up to 16 file bytes at the
                // entry: FileLength 0x20 and offset 0x18 give 8 bytes.
                var segment = executable.Segments[entry.SegmentIndex - 1];
                rejections.Add(new NeControlRejection(entry, current?.BytesHex ??
                    Convert.ToHexString(bytes.AsSpan(segment.FileOffset + entry.Offset, Math.Min(16, segment.FileLength - entry.Offset))),
                    (current is null ? "" : $"At {current.Address}: ") + exception.Message));
                // Keeps a fault body so the entry still has a native address and faults if
                // entered.
                code = Generate([new IrInstruction("FAULT", [], new SourceLocation($"NE:{entry}", 0), "Rejected original continuation")]);
            }
            while (codeBytes.Count % 16 != 0) codeBytes.Add(0x90); // one-byte x86 no-op padding
            // Taken after padding, so every body starts 16-byte aligned; 0x23 bytes so far pad to
            // 0x30.
            var offset = codeBytes.Count;
            nativeEntries.Add(Symbol(entry), offset);
            entries.Add(new NeControlEntry(entry, Runtime(entry), Symbol(entry), offset, string.Join(",", reasons[entry])));
            codeBytes.AddRange(code.Bytes);
            // Each body's relocations are shifted from body-relative to artifact-relative offsets.
            relocations.AddRange((code.Relocations ?? []).Select(r => r with { Offset = r.Offset + offset }));

            MachineCodeArtifact Generate(List<IrInstruction> body)
            {
                // One near, explicit-frame function per entry, named by its symbol and carrying
                // the original segment and offset.
                var function = new IrFunction(Symbol(entry), body, null, FunctionVariant.Default, null, null, [],
                    entry.SegmentIndex.ToString(CultureInfo.InvariantCulture), CallDistance.Near, false, null)
                    { ExplicitFrame = true, OriginalSegmentIndex = entry.SegmentIndex, OriginalOffset = entry.Offset };
                // The module is named by the executable's hash and normalized before generation.
                var module = NeNativeTranslation.Normalize(new IrModule("NE:" + sha, [function]));
                // Symbols resolve through lookup, and selector symbols through segmentBindings.
                return new Win16BodyCodeGenerator().Generate(module.Functions.Single(), X64Abi.Windows, segmentBindings, module, lookup);
            }
        }

        var codeArtifact = new MachineCodeArtifact(codeBytes.ToArray(), "AMD64", X64Abi.Windows,
            "Whole-program original-address blocks; MachineState ABI v2/44 bytes", relocations.AsReadOnly());
        // Only verified table sites yield dispatch tables; each slot records its target's native
        // body offset.
        var dispatchTables = sites.Values.Where(s => s.Resolution == "VerifiedTargetSet" && tables.ContainsKey(s.Site)).Select(s => tables[s.Site])
            .Select(t => new NeNativeDispatchTable(t.Site, t.TableBase!.Value, t.Entries.Select(e => new NeNativeDispatchSlot(e.Index, e.Slot, e.Target,
                nativeEntries[Symbol(e.Target)])).ToArray())).ToArray();
        var siteList = sites.Values.OrderBy(s => s.Site).ToArray();
        // Direct sites are the four jump and call forms that are neither dynamic nor
        // table-verified.
        var direct = siteList.Where(s => s.Form is "NearJump" or "FarJump" or "NearCall" or "FarCall" && !s.DynamicResolver && !s.VerifiedTargetSet).ToArray();
        // With no direct sites, All yields true.
        var allStatic = direct.All(s => s.Resolved);
        var unsupported = siteList.Count(s => s.Resolution == "UnsupportedControlEffect");
        // The final flag also requires zero unsupported sites and zero rejections.
        var summary = new NeControlFlowSummary(direct.Length, siteList.Count(s => s.DynamicResolver || s.VerifiedTargetSet),
            siteList.Count(s => s.Form.EndsWith("Return", StringComparison.Ordinal)),
            siteList.Where(s => s.Resolved).Sum(s => s.OriginalTargets.Count + s.ImportTargets.Count),
            siteList.Count(s => s.VerifiedTargetSet), siteList.Count(s => !s.Resolved),
            siteList.Count(s => s.DynamicResolver), unsupported, siteList.Count(s => s.Form == "Interrupt"),
            entries.Count, compiledBlocks, codeArtifact.Bytes.Length, allStatic, allStatic && unsupported == 0 && rejections.Count == 0);
        // The code hash is a lowercase hex SHA-256 of the concatenated body bytes.
        var report = new NeControlFlowReport("NeControlFlowReport.v1", sha, Convert.ToHexString(SHA256.HashData(codeArtifact.Bytes)).ToLowerInvariant(),
            graph.SymbolVerification ?? "None",
            "Every original address that control can reach is a native entry; each block ends in one original-address transfer validated by Win16ProgramControl. Verified tables gate their targets; other indirect targets are resolved at run time against the bound entries. Rejected continuations fault when entered.",
            summary, entries, imports, siteList, relocations.AsReadOnly(), dispatchTables, rejections);
        return new NeWholeProgramControlArtifact(report, codeArtifact, nativeEntries, selectors);
    }

    /// <summary>
    /// Decodes one instruction in 16-bit mode with IP at its original offset, so near-branch
    /// targets come out as absolute offsets in its segment.
    /// </summary>
    private static Instruction Decode(NeInstructionInventory original)
    {
        var decoder = Decoder.Create(16, new ByteArrayCodeReader(Convert.FromHexString(original.BytesHex)));
        decoder.IP = original.Address.Offset;
        return decoder.Decode();
    }

    /// <summary>
    /// The original instruction with its address, size and bytes, which FLOW uses for the return
    /// address of a call.
    /// </summary>
    private static IrInstruction Source(NeInstructionInventory original, Instruction ins, string operation) =>
        new(operation, [], new SourceLocation($"NE:{original.Address}", 0), original.Text, original.Address.Offset, original.Size, null, operation)
        {
            BinarySource = new(original.Address.SegmentIndex, original.Address.Offset, original.BytesHex, ins.Code.ToString(), "",
                Enumerable.Range(0, ins.OpCount).Select(i => ins.GetOpKind(i).ToString()).ToArray())
        };
}

/// <summary>
/// Defaults: empty command line, show command 1, no wait check.
/// </summary>
public sealed record NeTaskLifecycleOptions(string CommandLine="",ushort ShowCommand=1,Func<bool>? WaitEvent=null);
