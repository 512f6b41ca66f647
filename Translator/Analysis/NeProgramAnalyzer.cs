/*
 * Discovers the functions of a 16-bit NE executable by recursive disassembly with Iced. It starts
 * from evidenced entries: NE entry ordinals, export names, the initial CS:IP, verified symbols and
 * relocation targets. It runs either from one selected root or across the whole program. Context
 * first maps every relocation source byte to its record. It then runs a worklist: Schedule queues
 * a start with its incoming DS, and Function decodes reachable code while tracking known DS/AX/ES
 * segment values, then emits edges for calls, transfers, imports, tables and data, scheduling
 * internal targets as new starts. Whole-program mode repeats discovery for API callbacks and
 * re-audits indexed transfers before shared bytes are checked and everything is sorted into an
 * NeProgramGraph.
 */
using Iced.Intel;
using System.Security.Cryptography;
using System.Text.Json;
using Translator.Binary;
using Win16_Runtime;

namespace Translator.Analysis;

public sealed partial class NeProgramAnalyzer
{
    /// <summary>
    /// Selective analysis from one root, which is a segment:offset or a unique entry name. The
    /// image is copied and parsed, and symbol metadata whose SHA-256 or byte size differs from this
    /// file is rejected. Table auditing is on when either flag is set, so resolveIndirectTransfers
    /// also audits tables while control flow is walked.
    /// </summary>
    public NeProgramGraph Analyze(ReadOnlySpan<byte> image, string root, NeVerifiedSymbols? symbols = null, NeDiscoveryLimits? limits = null, bool auditJumpTables = false, bool resolveIndirectTransfers = false)
    {
        var bytes = image.ToArray();
        var exe = new NeExecutableReader().Read(bytes);
        if (symbols is not null && (symbols.ExecutableSha256 != exe.Sha256 || symbols.ExecutableSize != bytes.Length))
            throw new InvalidDataException("Verified reconstruction metadata belongs to a different executable.");
        // Default limits are 1024 functions, 100000 instructions overall and 10000 per function;
        // any limit below 1 is rejected before a Context exists.
        limits ??= new NeDiscoveryLimits(1024, 100000, 10000);
        if (limits.MaximumFunctions < 1 || limits.MaximumInstructions < 1 || limits.MaximumInstructionsPerFunction < 1)
            throw new ArgumentException("Discovery limits must be positive.");
        return new Context(bytes, exe, limits, auditJumpTables || resolveIndirectTransfers, resolveIndirectTransfers).Analyze(root, symbols);
    }

    /// <summary>
    /// Same checks and defaults as Analyze, but the Context enables table auditing, indirect
    /// resolution and whole-program mode. No root is passed, so the root is picked from the
    /// discovered entries.
    /// </summary>
    public NeProgramGraph AnalyzeWholeProgram(ReadOnlySpan<byte> image, NeVerifiedSymbols? symbols = null, NeDiscoveryLimits? limits = null)
    {
        var bytes = image.ToArray();
        var exe = new NeExecutableReader().Read(bytes);
        if (symbols is not null && (symbols.ExecutableSha256 != exe.Sha256 || symbols.ExecutableSize != bytes.Length))
            throw new InvalidDataException("Verified reconstruction metadata belongs to a different executable.");
        limits ??= new NeDiscoveryLimits(1024, 100000, 10000);
        if (limits.MaximumFunctions < 1 || limits.MaximumInstructions < 1 || limits.MaximumInstructionsPerFunction < 1)
            throw new ArgumentException("Discovery limits must be positive.");
        return new Context(bytes, exe, limits, true, true, true).Analyze(null, symbols);
    }

    /// <summary>
    /// Every name and evidence tag seen for one address; both sets compare ordinally, so duplicates
    /// collapse and case matters.
    /// </summary>
    private sealed record Entry(HashSet<string> Names, HashSet<string> Evidence);
    /// <summary>
    /// Known segment indices in DS, AX and ES at one point; null means unknown. Meet keeps a
    /// register only when both sides agree: {Ds 2, Ax 3} met with {Ds 2, Ax 4} gives {Ds 2, Ax
    /// null}. Values only move toward null, so a stored state can change at most three times.
    /// </summary>
    private readonly record struct Segments(int? Ds, int? Ax, int? Es)
    {
        public Segments Meet(Segments other) => new(Ds == other.Ds ? Ds : null, Ax == other.Ax ? Ax : null, Es == other.Es ? Es : null);
    }
    /// <summary>
    /// One decoded instruction: the Iced instruction, its printable inventory record, and the
    /// constant offsets used to locate its immediate bytes.
    /// </summary>
    private sealed record Decoded(
        Instruction Instruction,
        NeInstructionInventory Inventory,
        ConstantOffsets Constants
    );
    private sealed partial class Context
    {
        private byte[] _image;
        private NeExecutable _exe;
        private NeDiscoveryLimits _limits;
        private bool _auditJumpTables;
        private bool _resolveIndirectTransfers;
        private bool _wholeProgram;
        /// <summary>
        /// Evidence per candidate entry address; in whole-program mode the keys also serve as the
        /// partition guard passed to jump-table analysis.
        /// </summary>
        private readonly Dictionary<NeBinaryAddress, Entry> _entries;
        /// <summary>
        /// Every relocation source byte address mapped to its relocation record.
        /// </summary>
        private readonly Dictionary<NeBinaryAddress, NeRelocation> _fixups;
        /// <summary>
        /// Latest result per function start; a restarted start overwrites its earlier result.
        /// </summary>
        private readonly Dictionary<NeBinaryAddress, NeDiscoveredFunction> _functions;
        /// <summary>
        /// Incoming DS per scheduled start. Membership marks a start as already scheduled, and the
        /// count is what MaximumFunctions is checked against.
        /// </summary>
        private readonly Dictionary<NeBinaryAddress, int?> _inputDs;
        private readonly Queue<NeBinaryAddress> _pending;
        private readonly List<NeDiscoveryDiagnostic> _globalDiagnostics;
        /// <summary>
        /// Instructions held by the current function results, compared with MaximumInstructions.
        /// </summary>
        private int _instructionCount;

        public Context(byte[] image, NeExecutable executable, NeDiscoveryLimits limits, bool auditJumpTables, bool resolveIndirectTransfers, bool wholeProgram = false)
        {
            _image = image;
            _exe = executable;
            _limits = limits;
            _auditJumpTables = auditJumpTables;
            _resolveIndirectTransfers = resolveIndirectTransfers;
            _wholeProgram = wholeProgram;
            _entries = new();
            // Expands each relocation into one key per source offset; ToDictionary throws if two
            // relocations name the same source address.
            _fixups = executable.Relocations.SelectMany(r => r.SourceOffsets.Select(o => (address: new NeBinaryAddress(r.SourceSegmentIndex, o), relocation: r))).ToDictionary(p => p.address, p => p.relocation);
            _functions = new();
            _inputDs = new();
            _pending = new();
            _globalDiagnostics = new();
        }

        /// <summary>
        /// Creates the entry on first use, then adds the name when one is given and always adds the
        /// evidence tag.
        /// </summary>
        private void Entry(NeBinaryAddress address, string? name, string evidence)
        {
            if (!_entries.TryGetValue(address, out var entry)) _entries.Add(address, entry = new Entry(new(StringComparer.Ordinal), new(StringComparer.Ordinal)));
            if (name is not null) entry.Names.Add(name);
            entry.Evidence.Add(evidence);
        }

        /// <summary>
        /// True when some evidence is not a relocation-derived CodePointer tag. Near jumps to such
        /// addresses leave the current function as tail transfers, while jumps to pointer-only
        /// candidates stay inside it.
        /// </summary>
        private bool KnownEntry(NeBinaryAddress address) => _entries.TryGetValue(address, out var e) && e.Evidence.Any(v => !v.StartsWith("CodePointer", StringComparison.Ordinal));

        /// <summary>
        /// Segment indices are 1-based. Code must lie in a non-data segment and below its
        /// file-backed length, so memory past the file data never counts.
        /// </summary>
        private bool CodeAddress(NeBinaryAddress address) =>
            address.SegmentIndex >= 1
            && address.SegmentIndex <= _exe.Segments.Count
            && !_exe.Segments[address.SegmentIndex - 1].IsData
            && address.Offset < _exe.Segments[address.SegmentIndex - 1].FileLength;

        /// <summary>
        /// A start seen again with a different DS is downgraded to unknown and queued once more. A
        /// start already unknown is never requeued, so each start is queued at most twice. Example:
        /// scheduled with DS 2, then DS 3, it is reanalyzed with DS null. New starts past
        /// MaximumFunctions are dropped with a FunctionLimit diagnostic.
        /// </summary>
        private void Schedule(NeBinaryAddress address, int? ds)
        {
            if (!CodeAddress(address)) return;
            if (_inputDs.TryGetValue(address, out var existing))
            {
                if (existing != ds && existing is not null)
                {
                    _inputDs[address] = null;
                    _pending.Enqueue(address);
                }
                return;
            }
            if (_inputDs.Count >= _limits.MaximumFunctions)
            {
                _globalDiagnostics.Add(new("FunctionLimit", address, "Function discovery limit reached; closure is incomplete."));
                return;
            }
            _inputDs.Add(address, ds);
            _pending.Enqueue(address);
        }

        public NeProgramGraph Analyze(string? root, NeVerifiedSymbols? symbols)
        {
            // Bundled entry points in file-backed code get their ordinal tag plus every resident
            // or non-resident export name with that ordinal. Others are skipped, with a diagnostic
            // only in whole-program mode.
            foreach (var entry in _exe.EntryPoints.Where(e => e.Bundled))
            {
                var address = new NeBinaryAddress(entry.SegmentIndex!.Value, entry.Offset!.Value);
                if (!CodeAddress(address))
                {
                    if (_wholeProgram)
                    {
                        _globalDiagnostics.Add(new("NonExecutableEntry", address,
                            $"NE ordinal {entry.Ordinal} is not file-backed code; preserved as metadata, not decoded."));
                    }
                    continue;
                }
                Entry(address, null, "NEEntryOrdinal:" + entry.Ordinal);
                foreach (var export in _exe.ResidentNames.Concat(_exe.NonResidentNames).Where(n => n.Ordinal == entry.Ordinal)) Entry(address, export.Name, "NEExportName");
            }
            // A zero initial CS means the header gives no start address.
            if (_exe.NeHeader.InitialCs != 0)
                Entry(new(_exe.NeHeader.InitialCs, _exe.NeHeader.InitialIp), null, "NEInitialCsIp");
            if (symbols is not null) foreach (var s in symbols.Symbols) Entry(s.Address, s.Name, "ExternalDebugSymbol");
            // Code targets of relocations into segments 1 through 0x1FFF become CodePointer
            // candidates, which KnownEntry ignores. In whole-program mode unsupported or additive
            // relocations are reported instead, and the kept tags record the relocation's file
            // offset and source segment.
            foreach (var relocation in _exe.Relocations.Where(r => r.TargetSegmentIndex is >= 1 and <= 0x1FFF))
            {
                var target = new NeBinaryAddress(relocation.TargetSegmentIndex!.Value, relocation.TargetOffset!.Value);
                if (!CodeAddress(target)) continue;
                if (_wholeProgram)
                {
                    if (!relocation.Supported || relocation.Additive)
                    {
                        _globalDiagnostics.Add(new("UnprovenRelocationCodePointer", target,
                            $"Relocation at file 0x{relocation.SourceFileOffset:X} is unsupported or additive; raw target is not an approved entry."));
                        continue;
                    }
                    Entry(target, null, $"CodePointerCandidate:RelocationFile:{relocation.SourceFileOffset:X}:SourceSegment:{relocation.SourceSegmentIndex}");
                    continue;
                }
                Entry(target, null, "CodePointerCandidate");
            }
            NeBinaryAddress rootAddress;
            if (_wholeProgram)
            {
                // CS 0 is clamped to segment 1 only so the address can be built. It becomes the
                // root only when the header CS is nonzero and the address is code; otherwise the
                // lowest entry address is the root.
                var entryAddress = new NeBinaryAddress(
                    Math.Max(1, (int)_exe.NeHeader.InitialCs),
                    _exe.NeHeader.InitialIp);
                if (_entries.Count == 0)
                    throw new InvalidDataException("No evidenced file-backed executable entries were found.");
                if (CodeAddress(entryAddress) && _exe.NeHeader.InitialCs != 0) rootAddress = entryAddress;
                else rootAddress = _entries.Keys.Order().First();
                // Every entry, including pointer-only candidates, is scheduled in address order.
                // Only the header start receives the automatic data segment as DS; all others
                // start with DS unknown.
                foreach (var address in _entries.Keys.Order().ToArray())
                    Schedule(address, address == entryAddress && _exe.NeHeader.InitialCs != 0 && _exe.NeHeader.AutoDataSegment != 0 ? (int)_exe.NeHeader.AutoDataSegment : null);
            }
            else
            {
                // A root containing ':' is parsed as segment:offset. Otherwise exactly one entry
                // must carry the name, so zero or several matches throw.
                if (root!.Contains(':')) rootAddress = NeBinaryAddress.Parse(root);
                else
                {
                    var initial = _entries.Where(e => e.Value.Names.Contains(root)).Select(e => e.Key).ToArray();
                    if (initial.Length != 1) throw new InvalidDataException($"Root '{root}' has {initial.Length} verified matches; supply a verified symbol profile or a binary segment:offset.");
                    rootAddress = initial[0];
                }
                if (!CodeAddress(rootAddress)) throw new InvalidDataException($"Root {rootAddress} is not file-backed executable code.");
                Entry(rootAddress, null, "ExplicitRoot");
                // Selective mode schedules only the root, with the automatic data segment as DS
                // when the header declares one.
                Schedule(rootAddress, _exe.NeHeader.AutoDataSegment == 0 ? null : (int)_exe.NeHeader.AutoDataSegment);
            }
            // Each pass drains the worklist. Whole-program mode then scans all results for
            // registered API callbacks and repeats while that scan queued work; selective mode
            // stops after one drain. The loop ends because Schedule requeues an existing start at
            // most once.
            while (true)
            {
                while (_pending.TryDequeue(out var address))
                    _functions[address] = Function(address, _inputDs[address]);
                if (!_wholeProgram) break;

                // Base callback discovery on all functions that have been closed so far.
                foreach (var callback in NeRegisterApiCallbacks.Find(_functions.Values.ToArray(), _exe))
                {
                    Entry(callback.Target, null, $"ApiCallback:DOSSetVector:{callback.Site.Identity}");
                    Schedule(callback.Target, null);
                }
                if (_pending.Count == 0)
                    break;
            }
            var functions = _functions.Values.OrderBy(f => f.Address).ToArray();
            if (_wholeProgram)
            {
                // Finite discovery/lifting cannot run until dynamically computed
                // branch targets have been proven.  Audit every completed
                // function's indexed transfer now, using all independent
                // function roots as a partition guard.  Work is bounded by the
                // already finite set of discovered indirect transfers.
                var inventory = functions
                    .SelectMany(f => f.Instructions)
                    .DistinctBy(i => i.Address)
                    .GroupBy(i => i.Address.SegmentIndex)
                    .ToDictionary(g => g.Key, g => g.OrderBy(i => i.Address).ToArray());
                var independentEntries = _entries.Keys.ToHashSet();
                // Each distinct jump-table or indexed-call site is audited again with every entry
                // as a partition guard. Only tables that now fail are kept, keyed by site.
                var invalidTables = functions
                    .SelectMany(f => f.Dependencies)
                    .Where(d => d.Kind is "JumpTableTarget" or "IndexedNearCallTarget")
                    .Select(d => d.Site)
                    .Distinct()
                    .Select(site => NeJumpTableAnalyzer.Analyze(_image, _exe, inventory[site.SegmentIndex], site, independentEntries))
                    .Where(table => !table.Resolved)
                    .ToDictionary(table => table.Site);
                // Edges from a failed site are replaced by an unresolved IndirectCall or
                // IndirectBranch carrying the analyzer's diagnostic; Distinct then drops the
                // repeated replacements for one table.
                functions = functions.Select(function => function with
                {
                    Dependencies = function.Dependencies.Select(d =>
                    {
                        if (d.Kind is not ("JumpTableTarget" or "IndexedNearCallTarget") ||
                            !invalidTables.TryGetValue(d.Site, out var table))
                            return d;
                        return new NeDependency(
                            d.Function,
                            d.Site,
                            d.Kind == "IndexedNearCallTarget" ? "IndirectCall" : "IndirectBranch",
                            null,
                            null,
                            "UnresolvedDynamicTarget",
                            false,
                            table.Diagnostic);
                    }).Distinct().ToArray()
                }).ToArray();
            }
            // Each instruction byte is owned by the first function and instruction that claims it.
            // A byte claimed by another function is SharedFunctionBlock when both decode the same
            // instruction start, else OverlappingFunctionInstructions. Shared blocks are tolerated
            // when indirect resolution or whole-program mode is on, and each diagnostic is added
            // once.
            var owners = new Dictionary<NeBinaryAddress, (NeBinaryAddress Function, NeBinaryAddress Instruction)>();
            foreach (var function in functions)
            {
                foreach (var instruction in function.Instructions)
                {
                    var start = instruction.Address;
                    foreach (var p in Enumerable.Range(start.Offset, instruction.Size))
                    {
                        var location = new NeBinaryAddress(instruction.Address.SegmentIndex, (ushort)p);
                        if (owners.TryGetValue(location, out var prior) && prior.Function != function.Address)
                        {
                            var shared = prior.Instruction == instruction.Address ? "SharedFunctionBlock" : "OverlappingFunctionInstructions";
                            var diagnostic = new NeDiscoveryDiagnostic(shared, instruction.Address, "Reachable functions share instruction bytes; ownership remains explicit and unresolved.");
                            // Multiple transfers may legitimately name one verified body;
                            // that is shared ownership, not the ambiguous
                            // overlapping-byte interpretation retained above.
                            if ((_resolveIndirectTransfers || _wholeProgram) &&
                                shared == "SharedFunctionBlock")
                                continue;
                            if (!_globalDiagnostics.Contains(diagnostic)) _globalDiagnostics.Add(diagnostic);
                        }
                        else owners.TryAdd(location, (function.Address, instruction.Address));
                    }
                }
            }
            var dependencies = functions.SelectMany(f => f.Dependencies).ToArray();
            // Global diagnostics, per-function diagnostics and one UnresolvedDependency per
            // unresolved edge, ordered by address, then code.
            var diagnostics = _globalDiagnostics.Concat(functions.SelectMany(f => f.Diagnostics))
                .Concat(dependencies.Where(d => !d.Resolved).Select(d => new NeDiscoveryDiagnostic("UnresolvedDependency", d.Site, d.Kind + ": " + d.Detail)))
                .OrderBy(d => d.Address).ThenBy(d => d.Code, StringComparer.Ordinal).ToArray();
            var entries = _entries.OrderBy(e => e.Key).Select(e => new NeFunctionEntry(e.Key, e.Value.Names.Order(StringComparer.Ordinal).ToArray(), e.Value.Evidence.Order(StringComparer.Ordinal).ToArray())).ToArray();
            // Completeness is claimed only in selective mode, with no diagnostics, every function
            // ClosedControlFlow and every dependency resolved; whole-program graphs are never
            // marked complete.
            return new NeProgramGraph(_exe.Sha256, _exe.FileSize, rootAddress, symbols?.Verification, entries, functions, dependencies, !_wholeProgram && diagnostics.Length == 0 && functions.All(f => f.BoundaryStatus == "ClosedControlFlow") && dependencies.All(d => d.Resolved), diagnostics) { DiscoveryMode = _wholeProgram ? "WholeProgram" : "Selective" };
        }

        /// <summary>
        /// Decodes one function within its start's segment, merging segment states along control
        /// flow, then derives edges from the final states.
        /// </summary>
        private NeDiscoveredFunction Function(NeBinaryAddress root, int? initialDs)
        {
            // On reanalysis the earlier result's instructions leave the global count before new
            // ones are added.
            if (_functions.TryGetValue(root, out var existing))
                _instructionCount -= existing.Instructions.Count;

            var segment = _exe.Segments[root.SegmentIndex - 1];
            // The buffer holds the file bytes followed by zeros, sized to the smaller of memory
            // length and file length plus 14. An instruction running past the file data reads
            // those zeros, while State still rejects control flow beyond the file length.
            var code = new byte[Math.Min(segment.MemoryLength, segment.FileLength + 14)];
            _image.AsSpan(segment.FileOffset, segment.FileLength).CopyTo(code);
            var decoded = new SortedDictionary<int, Decoded>();
            var states = new Dictionary<int, Segments>();
            // Maps each decoded byte to the start offset of the instruction that first claimed it.
            var occupied = new Dictionary<int, int>();
            var queue = new Queue<int>();
            var diagnostics = new List<NeDiscoveryDiagnostic>();
            var edges = new List<NeDependency>();
            var infoFactory = new InstructionInfoFactory();
            int steps = 0;
            // The start enters with the incoming DS and with AX and ES unknown.
            states.Add(root.Offset, new(initialDs, null, null)); queue.Enqueue(root.Offset);
            NeBinaryAddress Address(int offset) => new(root.SegmentIndex, (ushort)offset);
            void Diag(int offset, string code, string detail) { var d = new NeDiscoveryDiagnostic(code, Address(offset), detail); if (!diagnostics.Contains(d)) diagnostics.Add(d); }
            // True if any byte in the range is a relocation source.
            bool HasRelocation(int offset, int length) => Enumerable.Range(offset, length).Any(p => _fixups.ContainsKey(Address(p)));
            // Targets outside the file bytes yield a diagnostic. Fall-through into another
            // evidenced entry yields, in whole-program mode, a resolved SharedFallthrough edge and
            // a schedule, and decoding continues. In selective mode it stops with a diagnostic. A
            // first visit enqueues; a revisit enqueues only when the meet changed the stored
            // state.
            void State(int offset, Segments state, bool fallthrough = false)
            {
                if (offset < 0 || offset >= segment.FileLength) { Diag(offset, "UnboundedControlFlow", "Control flow leaves initialized code bytes."); return; }
                if (fallthrough && Address(offset) != root && _entries.TryGetValue(Address(offset), out var sharedEntry) &&
                    sharedEntry.Evidence.Any(v => !v.StartsWith("CodePointer", StringComparison.Ordinal)))
                {
                    if (_wholeProgram)
                    {
                        edges.Add(new(root, Address(offset), "SharedFallthrough", Address(offset), null, "SharedCodeEntry", true, "Fallthrough continues at another evidenced entry; no prologue or unique function ownership assumed."));
                        Schedule(Address(offset), state.Ds);
                    }
                    else
                    {
                        Diag(offset, "SharedFallthrough", "Fallthrough reaches another evidenced entry; shared-code ownership is unresolved.");
                        return;
                    }
                }
                if (!states.TryGetValue(offset, out var current)) { states.Add(offset, state); queue.Enqueue(offset); return; }
                var met = current.Meet(state); if (met != current) { states[offset] = met; queue.Enqueue(offset); }
            }
            // Targets outside code stay as unresolved InvalidCodeTarget edges. A valid target gets
            // the edge kind as evidence, which makes it a KnownEntry, and is scheduled with the
            // caller's DS.
            void Resolved(int site, string kind, NeBinaryAddress target, int? ds)
            {
                var valid = CodeAddress(target);
                edges.Add(new(root, Address(site), kind, target, null, valid ? "InternalFunctionPendingTranslation" : "InvalidCodeTarget", valid, valid ? "Original binary target; native instruction support is validated during translation" : "Target is outside executable code"));
                if (valid) { Entry(target, null, kind); Schedule(target, ds); }
            }
            // An import edge counts as resolved only when the classifier reports a supported
            // runtime service.
            void Import(int site, string kind, NeImportReference import)
            {
                var classified = NeImportResolver.Classify(import, null, false);
                bool resolved = classified.Support == NeImportSupport.SupportedRuntimeService;
                edges.Add(new(root, Address(site), kind, null, import, classified.Support.ToString(), resolved, classified.ResolvedIdentity is null ? classified.Diagnostic : classified.ResolvedIdentity + ": " + classified.Diagnostic + "; host availability is a runtime concern"));
            }
            void Dynamic(int site, string kind, string detail) => edges.Add(new(root, Address(site), kind, null, null, "UnresolvedDynamicTarget", false, detail));
            // Unsupported or additive records become dynamic edges, and imports go to Import.
            // Internal ones target the relocation's segment at literalOffset when given, else the
            // relocation's own offset. A callback-style reference into a data segment becomes a
            // resolved data pointer, not code.
            void ProcedureReference(int site, string kind, NeRelocation record, ushort? literalOffset, int? ds)
            {
                if (!record.Supported || record.Additive) { Dynamic(site, kind, "Unsupported or additive procedure-target evidence"); return; }
                if (record.Import is not null) { Import(site, kind, record.Import); return; }
                if (record.TargetSegmentIndex is int target)
                {
                    var address = new NeBinaryAddress(target, literalOffset ?? record.TargetOffset!.Value);
                    if (kind == "CallbackOrProcedureReference" && _exe.Segments[target - 1].IsData)
                        edges.Add(new(root, Address(site), "DataPointerReference", address, null, "ExternalData", true, "Internal far data pointer established by NE relocation"));
                    else
                        Resolved(site, kind, address, ds);
                }
                else Dynamic(site, kind, "Relocation does not establish a procedure target");
            }
            while (queue.TryDequeue(out int offset))
            {
                // Work is bounded at twenty dequeues per allowed instruction, computed in long;
                // 10000 per function allows 200000.
                if (++steps > _limits.MaximumInstructionsPerFunction * 20L) { Diag(offset, "AnalysisLimit", "Control-flow state limit reached."); break; }
                if (!decoded.TryGetValue(offset, out var stored))
                {
                    // Limits are checked only before decoding a new offset; revisits reuse the
                    // stored decode.
                    if (decoded.Count >= _limits.MaximumInstructionsPerFunction || _instructionCount >= _limits.MaximumInstructions)
                    { Diag(offset, "InstructionLimit", "Instruction discovery limit reached."); break; }
                    var reader = new ByteArrayCodeReader(code, offset, code.Length - offset);
                    // Decoding is 16-bit with IP set to the segment offset, so near branch targets
                    // come out as offsets in this segment.
                    var decoder = Decoder.Create(16, reader);
                    decoder.IP = (uint)offset;
                    var instruction = decoder.Decode();
                    // An invalid or truncated instruction gets a diagnostic and no successors.
                    if (instruction.IsInvalid || instruction.Length == 0 || instruction.Length > code.Length - offset)
                    { Diag(offset, "InvalidInstruction", "Invalid or truncated 16-bit instruction."); continue; }
                    // A start inside bytes claimed by another instruction is flagged. Selective
                    // mode drops it; whole-program mode decodes it anyway, and the earlier
                    // instruction keeps the shared bytes.
                    if (Enumerable.Range(offset, instruction.Length).Any(b => occupied.TryGetValue(b, out var other) && other != offset))
                    {
                        Diag(offset, "OverlappingInstructions", "A branch enters the middle of an instruction; competing original-byte interpretation is ambiguous.");
                        // Keep the target node, but refuse to infer control
                        // continuation through bytes owned differently.
                        if (!_wholeProgram) continue;
                    }
                    foreach (var b in Enumerable.Range(offset, instruction.Length)) occupied.TryAdd(b, offset);
                    var output = new StringOutput(); new NasmFormatter().Format(instruction, output);
                    var inventory = new NeInstructionInventory(Address(offset), instruction.Length,
                        Convert.ToHexString(code.AsSpan(offset, instruction.Length)), instruction.Mnemonic.ToString(), instruction.FlowControl.ToString(), output.ToString());
                    decoded.Add(offset, new(instruction, inventory, decoder.GetConstantOffsets(instruction))); _instructionCount++;
                }
                var item = decoded[offset];
                // The state after this instruction, computed from the merged state now stored for
                // its offset.
                var next = Transfer(item.Instruction, item.Constants, offset, root.SegmentIndex, states[offset], infoFactory);
                int end = offset + item.Instruction.Length;
                // This pass only finds successors; edges come from the pass below. Calls fall
                // through, and conditional branches follow both paths. A near jump continues here
                // only to this function's start or a non-entry. Far jumps and returns end the
                // path.
                switch (item.Instruction.FlowControl)
                {
                    case FlowControl.Next: State(end, next, true); break;
                    case FlowControl.Call: case FlowControl.IndirectCall: State(end, next, true); break;
                    case FlowControl.Return: break;
                    // A relocation overlapping the branch makes its displacement untrusted, so
                    // only the fall-through is followed.
                    case FlowControl.ConditionalBranch: if (HasRelocation(offset, item.Instruction.Length)) Diag(offset, "RelocatedBranch", "A relocation overlaps a relative branch; raw displacement is not a valid resolved target."); else if (item.Instruction.Op0Kind == OpKind.NearBranch16) State(item.Instruction.NearBranch16, next); else Diag(offset, "UnsupportedTransfer", "Only 16-bit conditional branch targets are supported."); State(end, next, true); break;
                    case FlowControl.UnconditionalBranch:
                        // Jumps to another known entry are left for the second pass, which records
                        // them as tail transfers.
                        if (item.Instruction.Op0Kind == OpKind.NearBranch16) { if (HasRelocation(offset, item.Instruction.Length)) { Diag(offset, "RelocatedBranch", "Relative branch overlaps a relocation."); break; } var target = Address(item.Instruction.NearBranch16); if (target == root || !KnownEntry(target)) State(item.Instruction.NearBranch16, next); }
                        break;
                    case FlowControl.IndirectBranch:
                        // A table resolved from the instructions decoded so far adds each distinct
                        // target offset as a successor; unresolved tables add nothing here.
                        if (_auditJumpTables)
                        {
                            var table = NeJumpTableAnalyzer.Analyze(_image, _exe, decoded.Values.Select(d => d.Inventory).ToArray(), Address(offset), _wholeProgram ? _entries.Keys.ToHashSet() : null);
                            if (table.Resolved)
                            {
                                foreach (var target in table.Entries.Select(e => e.Target).Distinct()) State(target.Offset, next);
                            }
                        }
                        break;
                    // Interrupts are assumed to return, with a diagnostic because their effects
                    // are not modeled.
                    case FlowControl.Interrupt: Diag(offset, "UnresolvedInterrupt", "Interrupt service/control effects are not modeled."); State(end, next, true); break;
                default: Diag(offset, "UnsupportedTransfer", $"Unsupported control effect {item.Instruction.FlowControl}."); break;
                }
            }
            // Second pass, in offset order, using each offset's final merged state.
            foreach (var (offset, item) in decoded)
            {
                var inst = item.Instruction;
                var state = states[offset];
                bool isCall = inst.FlowControl is FlowControl.Call or FlowControl.IndirectCall;
                bool isBranch = inst.FlowControl is FlowControl.UnconditionalBranch or FlowControl.IndirectBranch;
                // Calls and tail transfers target executable segment code.
                if (isCall || isBranch)
                {
                    // Near calls always give a DirectNearCall edge. Near jumps give a TailTransfer
                    // only to another known entry; jumps within the function add no edge.
                    if (inst.Op0Kind == OpKind.NearBranch16)
                    {
                        if (HasRelocation(offset, inst.Length))
                            Dynamic(offset, "RelocatedNearTransfer", "Relative transfer overlaps an NE relocation; raw displacement is not used as a resolved target");
                        else if (isCall)
                            Resolved(offset, "DirectNearCall", Address(inst.NearBranch16), state.Ds);
                        else if (Address(inst.NearBranch16) != root && KnownEntry(Address(inst.NearBranch16))) Resolved(offset, "TailTransfer", Address(inst.NearBranch16), state.Ds);
                    }
                    else if (inst.Op0Kind == OpKind.FarBranch16)
                    {
                        // The ptr16:16 operand fills the last four bytes, offset word then
                        // selector word. A raw type 3 relocation on the offset word supplies the
                        // whole target. A raw type 2 non-import relocation on the selector word
                        // pairs its segment with the literal offset.
                        var instructionOffset = offset + inst.Length - 4;
                        if (_fixups.TryGetValue(Address(instructionOffset), out var offsetReference) && offsetReference.RawAddressType == 3)
                            ProcedureReference(offset, isCall ? "DirectFarCall" : "FarTailTransfer", offsetReference, null, state.Ds);
                        else if (_fixups.TryGetValue(Address(instructionOffset + 2), out var segmentReference) && segmentReference.RawAddressType == 2 && segmentReference.Import is null)
                            ProcedureReference(offset, isCall ? "DirectFarCall" : "FarTailTransfer", segmentReference, inst.FarBranch16, state.Ds);
                        else Dynamic(offset, "UnresolvedFarTransfer", "Far selector has no validated internal/import relocation; raw segment values are not segment indices");
                    }
                    else if (inst is { Op0Kind: OpKind.Memory, Code: Code.Call_rm16 or Code.Call_m1616 or Code.Jmp_rm16 or Code.Jmp_m1616, MemoryBase: Register.None, MemoryIndex: Register.None, MemoryDisplacement64 : <= 65535 })
                    {
                        // The pointer is read from a fixed address in the segment known for the
                        // operand's segment register. The far form needs a raw type 3 relocation
                        // there, the near form a raw type 5 non-import one targeting this segment;
                        // anything else stays unresolved.
                        NeBinaryAddress? lookup = Segment(inst.MemorySegment, state, root.SegmentIndex) is int lookupSegment ? new NeBinaryAddress(lookupSegment, (ushort)inst.MemoryDisplacement64) : null;
                        bool far = inst.Code is Code.Call_m1616 or Code.Jmp_m1616;
                        if (lookup is not null && _fixups.TryGetValue(lookup.Value, out var entry) &&
                            (far && entry.RawAddressType == 3 || !far && entry.RawAddressType == 5 && entry.Import is null && entry.TargetSegmentIndex == root.SegmentIndex))
                            ProcedureReference(offset, isCall ? far ? "IndirectFarCall" : "IndirectNearCall" : "IndirectTailTransfer", entry, null, state.Ds);
                        else Dynamic(offset, isCall ? "IndirectCall" : "IndirectBranch", "Absolute pointer has no validated relocation target of the required near/far width");
                    }
                    else if (_resolveIndirectTransfers && inst.FlowControl is FlowControl.IndirectCall or FlowControl.IndirectBranch)
                    {
                        // An indexed call resolves each distinct target as a scheduled function.
                        // An indexed jump resolves only when every target is already decoded here,
                        // giving JumpTableTarget edges that whole-program mode re-audits later.
                        var table = NeJumpTableAnalyzer.Analyze(_image, _exe, decoded.Values.Select(d => d.Inventory).ToArray(), Address(offset), _wholeProgram ? _entries.Keys.ToHashSet() : null);
                        if (table.Resolved && (inst.FlowControl == FlowControl.IndirectCall || table.Entries.All(e => decoded.ContainsKey(e.Target.Offset))))
                        {
                            foreach (var target in table.Entries.Select(e => e.Target).Distinct())
                            {
                                if (inst.FlowControl == FlowControl.IndirectCall)
                                {
                                    Resolved(offset, "IndexedNearCallTarget", target, state.Ds);
                                }
                                else
                                    edges.Add(new(root, Address(offset), "JumpTableTarget", target, null, "VerifiedLocalInstruction", true, table.IndexComputation));
                            }
                        }
                        else
                            Dynamic(offset, "IndirectBranch", table.Diagnostic);
                    }
                    else Dynamic(offset, isCall ? "IndirectCall" : "IndirectBranch", "Register/indexed target set is unresolved; no target is guessed");
                }
                // Record explicit memory/data operands exposed by Iced's own operand inventory.
                var info = infoFactory.GetInfo(inst);
                // Each memory operand yields a DataReference edge. A fixed target needs a known
                // segment, no base or index, and a displacement within 16 bits; other accesses
                // have a null target and count as valid.
                foreach (var memory in info.GetUsedMemory())
                {
                    var memorySegment = Segment(memory.Segment, state, root.SegmentIndex);
                    NeBinaryAddress? target = memorySegment is int segmentIndex && memory is { Base: Register.None, Index: Register.None, Displacement: <= 65535 }
                        ? new NeBinaryAddress(segmentIndex, (ushort)memory.Displacement)
                        : null;
                    bool valid = true;
                    if (target is { } fixedTarget)
                    {
                        // The access must fit the allocated size and the segment's rights. The
                        // stack segment's limit is the larger of memory length plus stack size and
                        // initial SP, and the automatic data segment adds the heap size. Example:
                        // length 0x1000 with heap 0x400 gives 0x1400, so a word write at 0x13FF
                        // ends at 0x1401 and is invalid.
                        var size = memory.MemorySize.GetSize();
                        var targetSegment = _exe.Segments[fixedTarget.SegmentIndex - 1];
                        int allocatedLimit = targetSegment.MemoryLength;
                        if (targetSegment.Index == _exe.NeHeader.InitialSs) allocatedLimit = Math.Max(allocatedLimit + _exe.NeHeader.StackSize, _exe.NeHeader.InitialSp);
                        if (targetSegment.Index == _exe.NeHeader.AutoDataSegment) allocatedLimit += _exe.NeHeader.HeapSize;
                        valid = fixedTarget.Offset + size <= allocatedLimit && (memory.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite ? targetSegment.IsWritable : targetSegment.IsReadable);
                    }
                    edges.Add(new(root, Address(offset), "DataReference", target, null, valid ? "ExternalData" : "InvalidDataReference", valid,
                        !valid ? "Fixed data access exceeds declared segment storage or permissions"
                        : memorySegment is not null ? $"NE segment {memorySegment}; indexed offsets require runtime bounds checks"
                        : $"Runtime input memory via {memory.Segment}; caller must supply valid selector mappings (including stack/far-pointer inputs)"));
                    // A non-transfer access whose fixed address is the source of a raw type 3
                    // relocation is treated as a stored procedure pointer.
                    if (!isCall && !isBranch && target is { } pointer && _fixups.TryGetValue(pointer, out var pointerRelocation) && pointerRelocation.RawAddressType == 3)
                        ProcedureReference(offset, "CallbackOrProcedureReference", pointerRelocation, null, state.Ds);
                }
                // Matches a stack-frame pair: mov word [bp+d], imm16 whose immediate has a
                // supported internal selector relocation, right after mov word [bp+d-2], imm16
                // holding the offset. Example: mov [bp-6], 0x1234 then mov [bp-4] with a selector
                // for segment 3 gives 3:0x1234 when that is code.
                if (inst.Code == Code.Mov_rm16_imm16 && inst.Op0Kind == OpKind.Memory && inst.MemoryBase == Register.BP && inst.MemoryIndex == Register.None &&
                    _fixups.TryGetValue(Address(offset + item.Constants.ImmediateOffset), out var callbackSelector) && callbackSelector.Supported && !callbackSelector.Additive && callbackSelector.RawAddressType == 2 && callbackSelector.Import is null &&
                    callbackSelector.TargetSegmentIndex is int selectorSegment)
                {
                    // The preceding store must place the matching code offset
                    // in the word just below the relocated selector.
                    var offsetStore = decoded.Values.LastOrDefault(d => d.Inventory.Address.Offset + d.Instruction.Length == offset);
                    if (offsetStore is { Instruction: { Code: Code.Mov_rm16_imm16, Op0Kind: OpKind.Memory, MemoryBase: Register.BP, MemoryIndex: Register.None } store } &&
                        store.MemorySegment == inst.MemorySegment && (ushort)(store.MemoryDisplacement64 + 2) == (ushort)inst.MemoryDisplacement64 &&
                        !HasRelocation(offsetStore.Inventory.Address.Offset, offsetStore.Instruction.Length) &&
                        CodeAddress(new(selectorSegment, store.Immediate16)))
                        Resolved(offset, "CallbackOrProcedureReference", new(selectorSegment, store.Immediate16), state.Ds);
                }
                // Any other non-transfer instruction with a raw type 3 relocation inside its bytes
                // is also a procedure reference. Repeated edges are merged by Distinct at the end.
                if (!isCall && !isBranch)
                    foreach (var procedure in _exe.Relocations.Where(r => r.SourceSegmentIndex == root.SegmentIndex && r.RawAddressType == 3 && r.SourceOffsets.Any(o => o >= offset && o < offset + inst.Length)))
                        ProcedureReference(offset, "CallbackOrProcedureReference", procedure, null, state.Ds);
            }
            // The start always has an entry, since every scheduled address passes through Entry
            // first.
            var rootEntry = _entries[root];
            var names = rootEntry.Names.Order(StringComparer.Ordinal).ToArray();
            // The name is the ordinally first entry name, or sub_ with hex segment and offset. The
            // status is ClosedControlFlow only with no diagnostics and every edge resolved.
            return new NeDiscoveredFunction(root, names.FirstOrDefault() ?? $"sub_{root.SegmentIndex:X4}_{root.Offset:X4}", names, diagnostics.Count == 0 && edges.All(e => e.Resolved) ? "ClosedControlFlow" : "Incomplete", "NotValidated",
                decoded.Values.Select(d => d.Inventory).ToArray(), edges.Distinct().OrderBy(e => e.Site).ThenBy(e => e.Kind, StringComparer.Ordinal).ToArray(), diagnostics.ToArray());
        }

        /// <summary>
        /// CS maps to the current segment unless it is 0. DS, ES and AX come from the tracked
        /// state, and any other register is unknown.
        /// </summary>
        private static int? Segment(Register register, Segments state, int cs) => register switch
        {
            Register.DS => state.Ds, Register.ES => state.Es, Register.AX => state.Ax, Register.CS => cs == 0 ? null : cs, _ => null
        };

        /// <summary>
        /// The segment values after one instruction, by the memory audit's register data flow.
        /// An immediate MOV names a segment only through a supported, non-additive, internal
        /// selector relocation (raw type 2) on its immediate.
        /// </summary>
        private Segments Transfer(Instruction instruction, ConstantOffsets constants, int offset, int segmentIndex, Segments state, InstructionInfoFactory factory)
        {
            // CS is always seeded with the function's segment; DS, AX and ES are added only when
            // known.
            var known = new Dictionary<Register, int> { [Register.CS] = segmentIndex };
            if (state.Ds is int ds) known[Register.DS] = ds;
            if (state.Ax is int ax) known[Register.AX] = ax;
            if (state.Es is int es) known[Register.ES] = es;
            // The immediate names a segment only when a supported, non-additive, non-import raw
            // type 2 relocation sits at the immediate's byte offset.
            int? relocated = constants.HasImmediate && _fixups.TryGetValue(new(segmentIndex, (ushort)(offset + constants.ImmediateOffset)), out var fixup) &&
                fixup is { RawAddressType: 2, Additive: false, Supported: true, Import: null } ? fixup.TargetSegmentIndex : null;
            // The map is read back after SegmentStep, so whatever it leaves for DS, AX and ES
            // becomes the next state; a missing key means unknown.
            NeMemoryAuditBuilder.SegmentStep(known, instruction, factory.GetInfo(instruction), relocated, null);
            return new(known.TryGetValue(Register.DS, out var d) ? d : null, known.TryGetValue(Register.AX, out var a) ? a : null, known.TryGetValue(Register.ES, out var e) ? e : null);
        }
    }
}
