/*
 * Builds one discovery report for an NE image. Instructions from every analyzed function are
 * merged by address, and each byte is mapped to the instructions that cover it. Control-flow edges
 * come from re-decoding each instruction's stored bytes. Those edges then drive block formation
 * and a reachability walk from the header's initial CS:IP. Instruction coverage and resolved
 * jump-table slots together classify every file byte of each code segment into contiguous regions,
 * and everything is packed with summary counts into a single record.
 */
using Iced.Intel;
using Translator.Binary;

namespace Translator.Analysis;

/// <summary>
/// One canonical result that contains every evidence-backed static entry.
///
/// This is deliberately not an application-function list.  Every byte of the executable segments is
/// classified as unresolved, discovered instruction, verified embedded data or ambiguous code/data,
/// with all competing interpretations preserved.  No claim of semantic equivalence or translation
/// authority is made.
/// </summary>
public static class NeWholeProgramDiscoveryBuilder
{
    /// <summary>
    /// The image is read twice, once by the executable reader and once by the program analyzer, and
    /// symbols and limits reach only the analyzer. The steps must run in this order: instructions
    /// and byte owners before target classification, edges before leaders, and leaders before
    /// blocks.
    /// </summary>
    public static NeWholeProgramDiscovery Build(
        byte[] image,
        NeVerifiedSymbols? symbols = null,
        NeDiscoveryLimits? limits = null)
    {
        var executable = new NeExecutableReader().Read(image);
        var graph = new NeProgramAnalyzer().AnalyzeWholeProgram(image, symbols, limits);
        // Functions can share code, so one instruction address may appear under several owning
        // function addresses; grouping by address keeps those copies together.
        var groupedInstructions = graph.Functions
            .SelectMany(f => f.Instructions.Select(i => (Instruction: i, Owner: f.Address)))
            .GroupBy(p => p.Instruction.Address)
            .OrderBy(g => g.Key)
            .ToArray();

        // Only the first copy at each address is kept, so every address maps to a single
        // instruction record.
        var instructions = groupedInstructions
            .Select(g => g.First().Instruction)
            .ToDictionary(i => i.Address, i => i);
        // For example, an instruction reached from two functions lists both function addresses,
        // sorted and without repeats.
        var owners = groupedInstructions
            .ToDictionary(
                g => g.Key,
                g => g.Select(p => p.Owner).Distinct().Order().ToArray());
        // Maps each byte address to the start addresses of all kept instructions covering it; a
        // set with more than one member means overlapping decodings of the same bytes.
        var byteOwners = new Dictionary<NeBinaryAddress, HashSet<NeBinaryAddress>>();
        // The loop stops at offset 0xFFFF, so an instruction running past the 16-bit offset range
        // is never wrapped back to offset 0 by the ushort cast.
        foreach (var instruction in instructions.Values)
            for (var delta = 0; delta < instruction.Size && instruction.Address.Offset + delta <= ushort.MaxValue;
                 delta++)
            {
                var owned = new NeBinaryAddress(
                    instruction.Address.SegmentIndex,
                    (ushort)(instruction.Address.Offset + delta));
                if (!byteOwners.TryGetValue(owned, out var instructionsForByte))
                    byteOwners.Add(owned, instructionsForByte = []);
                instructionsForByte.Add(instruction.Address);
            }
        // These sorted per-segment arrays are passed to the jump table analyzer as context for
        // each indirect site in that segment.
        var segmentInstructions = instructions.Values
            .GroupBy(i => i.Address.SegmentIndex)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(i => i.Address).ToArray());
        var independentEntries = graph.Entries.Select(e => e.Address).ToHashSet();
        // Every indirect branch or call gets exactly one table analysis, resolved or not, so
        // tableBySite holds a key for every such site.
        var tables = instructions.Values
            .Where(i => i.FlowControl is "IndirectBranch" or "IndirectCall")
            .OrderBy(i => i.Address)
            .Select(i => NeJumpTableAnalyzer.Analyze(
                image,
                executable,
                segmentInstructions[i.Address.SegmentIndex],
                i.Address,
                independentEntries))
            .ToArray();
        var tableBySite = tables.ToDictionary(t => t.Site);
        // Unresolved when no kept instruction starts at the target, ambiguous when any byte it
        // covers is also covered by another instruction, otherwise discovered. Example: a 3-byte
        // instruction at 0x10 covers 0x10–0x12; if another instruction starts at 0x12, byte 0x12
        // has two owners and both starts are ambiguous.
        string ClassifyTarget(NeBinaryAddress target) => !instructions.ContainsKey(target)
            ? "UnresolvedInstructionBoundary"
            : byteOwners[target].Count > 1 || Enumerable.Range(target.Offset, instructions[target].Size)
                .Any(o => o <= ushort.MaxValue && byteOwners[new NeBinaryAddress(
                    target.SegmentIndex,
                    (ushort)o)].Count > 1)
                ? "AmbiguousInstructionBoundary"
                : "DiscoveredInstructionBoundary";
        // Dependencies are grouped by the instruction that produced them, with duplicates removed.
        var dependenciesBySite = graph.Dependencies
            .GroupBy(d => d.Site)
            .ToDictionary(g => g.Key, g => g.Distinct().ToArray());
        // Every byte patched by a relocation is collected; a patch width below 1 still marks one
        // byte per source offset.
        var relocatedBytes = executable.Relocations
            .SelectMany(r => r.SourceOffsets.SelectMany(o => Enumerable.Range(o, Math.Max(1, r.PatchWidth)))
                .Select(o => new NeBinaryAddress(r.SourceSegmentIndex, (ushort)o)))
            .ToHashSet();
        var edges = new List<NeControlFlowEdge>();
        foreach (var item in instructions.Values.OrderBy(i => i.Address))
        {
            // IP is set to the instruction's offset so NearBranch16 yields the absolute in-segment
            // target rather than one relative to offset 0.
            var decoder = Decoder.Create(16, new ByteArrayCodeReader(Convert.FromHexString(item.BytesHex)));
            decoder.IP = item.Address.Offset;
            var instruction = decoder.Decode();
            var dependencies = dependenciesBySite.GetValueOrDefault(item.Address) ?? [];

            void AddTransfer(string kind, NeBinaryAddress target) => edges.Add(new NeControlFlowEdge(
                item.Address,
                kind,
                target,
                null,
                ClassifyTarget(target)));
            void AddFallthrough()
            {
                // Example: a 2-byte instruction at 0x0100 falls through to 0x0102 in the same
                // segment.
                var fallthrough = item.Address.Offset + item.Size;
                AddTransfer("Fallthrough", new NeBinaryAddress(
                    item.Address.SegmentIndex,
                    (ushort)fallthrough));
            }
            // When any byte of the instruction is relocated, the decoded immediate target is not
            // used and the analyzer's dependencies are used instead.
            bool HasRelocatedBytes() => Enumerable.Range(item.Address.Offset, item.Size)
                .Any(o => relocatedBytes.Contains(new NeBinaryAddress(
                    item.Address.SegmentIndex,
                    (ushort)o)));
            void AddBranchTargets()
            {
                // Data, data-pointer, callback and shared-fallthrough dependencies are not control
                // transfers from this site, so they are dropped here.
                var transfers = dependencies
                    .Where(d => d.Kind is not ("DataReference" or "DataPointerReference"
                        or "CallbackOrProcedureReference" or "SharedFallthrough"))
                    .ToArray();
                // A direct near branch with no relocated bytes yields exactly one edge, and its
                // dependencies are ignored.
                if (instruction.Op0Kind == OpKind.NearBranch16 && !HasRelocatedBytes())
                {
                    AddTransfer(
                        instruction.FlowControl == FlowControl.Call ? "DirectNearCall" : "DirectJump",
                        new NeBinaryAddress(item.Address.SegmentIndex, instruction.NearBranch16));
                    return;
                }
                // If the site was linked to a jump table or indexed call whose table did not
                // resolve, one target-less edge replaces any partial target list.
                if (transfers.Any(d => d.Kind is "JumpTableTarget" or "IndexedNearCallTarget")
                    && !tableBySite[item.Address].Resolved)
                {
                    edges.Add(new NeControlFlowEdge(
                        item.Address,
                        instruction.FlowControl.ToString(),
                        null,
                        null,
                        "UnresolvedTargetSet"));
                    return;
                }
                // With no transfer dependency either, the site still gets one unresolved edge, so
                // this local function always adds at least one edge.
                if (transfers.Length == 0)
                {
                    edges.Add(new NeControlFlowEdge(
                        item.Address,
                        instruction.FlowControl.ToString(),
                        null,
                        null,
                        "UnresolvedTargetSet"));
                    return;
                }
                // A dependency with a target is classified like any other target. A target-less
                // import counts as identified. Anything else is left unresolved.
                foreach (var dependency in transfers)
                    edges.Add(new NeControlFlowEdge(
                        item.Address,
                        dependency.Kind,
                        dependency.Target,
                        dependency.Import,
                        dependency.Target is { } t ? ClassifyTarget(t)
                            : dependency.Import is not null ? "IdentifiedImport" : "UnresolvedTargetSet"));
            }
            // Every case adds at least one edge whose site is this instruction, so outgoing has a
            // key for every instruction; the leader, block and reachability code index it without
            // checking.
            switch (instruction.FlowControl)
            {
                case FlowControl.Next:
                    AddFallthrough();
                    break;
                // Calls record their targets and also fall through to the next instruction.
                case FlowControl.Call or FlowControl.IndirectCall:
                    AddBranchTargets();
                    AddFallthrough();
                    break;
                case FlowControl.ConditionalBranch:
                    // The same relocation rule as direct jumps applies; either way the not-taken
                    // path is added as a fallthrough.
                    if (instruction.Op0Kind == OpKind.NearBranch16 && !HasRelocatedBytes())
                        AddTransfer(
                            "ConditionalBranch",
                            new NeBinaryAddress(item.Address.SegmentIndex, instruction.NearBranch16));
                    else
                        edges.Add(new NeControlFlowEdge(
                            item.Address,
                            "ConditionalBranch",
                            null,
                            null,
                            "UnresolvedTargetSet"));
                    AddFallthrough();
                    break;
                // Unconditional and indirect branches get no fallthrough edge.
                case FlowControl.UnconditionalBranch or FlowControl.IndirectBranch:
                    AddBranchTargets();
                    break;
                // The return destination depends on the runtime stack, so no target is recorded.
                case FlowControl.Return:
                    edges.Add(new NeControlFlowEdge(
                        item.Address,
                        "Return",
                        null,
                        null,
                        "RuntimeReturnFrame"));
                    break;
                // The possible return edge names the next instruction, but its status is not
                // DiscoveredInstructionBoundary, so neither reachability nor block joining follows
                // it.
                case FlowControl.Interrupt:
                    edges.Add(new NeControlFlowEdge(
                        item.Address,
                        "Interrupt",
                        null,
                        null,
                        "UnresolvedControlEffect"));
                    edges.Add(new NeControlFlowEdge(
                        item.Address,
                        "PossibleInterruptReturn",
                        new NeBinaryAddress(item.Address.SegmentIndex, (ushort)(item.Address.Offset + item.Size)),
                        null,
                        "UnresolvedInterruptReturnSemantics"));
                    break;
                // Any other flow kind gets one unresolved edge and no fallthrough, so traversal
                // stops here.
                default:
                    edges.Add(new NeControlFlowEdge(
                        item.Address,
                        instruction.FlowControl.ToString(),
                        null,
                        null,
                        "UnresolvedControlEffect"));
                    break;
            }
        }

        // Distinct relies on the edge type's equality, so, for example, a dependency that repeats
        // a direct target collapses into one edge. The ordinal sort keeps the output stable.
        var distinctEdges = edges
            .Distinct()
            .OrderBy(e => e.Site)
            .ThenBy(e => e.Kind, StringComparer.Ordinal)
            .ThenBy(e => e.Target)
            .ThenBy(e => e.Import?.Identity, StringComparer.Ordinal)
            .ToArray();
        var outgoing = distinctEdges.GroupBy(e => e.Site).ToDictionary(g => g.Key, g => g.ToArray());
        // Only edges to unambiguous, decoded boundaries count as incoming.
        var incoming = distinctEdges
            .Where(e => e.TargetStatus == "DiscoveredInstructionBoundary" && e.Target is not null)
            .GroupBy(e => e.Target!.Value)
            .ToDictionary(g => g.Key, g => g.ToArray());
        var entryAddresses = graph.Entries.Select(e => e.Address).ToHashSet();
        // An instruction continues the previous block only if it is not an entry, has exactly one
        // incoming edge, that edge is a fallthrough, its predecessor has no other outgoing edge,
        // and it is itself unambiguous. For example, the instruction after a conditional branch is
        // a leader because the branch has two outgoing edges.
        var leaders = instructions.Keys.Where(address =>
            entryAddresses.Contains(address)
            || !incoming.TryGetValue(address, out var inbound)
            || inbound.Length != 1
            || inbound[0].Kind != "Fallthrough"
            || outgoing[inbound[0].Site].Length != 1
            || ClassifyTarget(address) != "DiscoveredInstructionBoundary").ToHashSet();
        var blocks = new List<NeWholeProgramBlock>();
        var assigned = new HashSet<NeBinaryAddress>();
        // Claims start and then walks single-fallthrough edges, stopping at another terminator, an
        // undecoded address, a leader, or an already claimed instruction. The last instruction's
        // outgoing edges become the block terminator.
        void AddBlock(NeBinaryAddress start)
        {
            if (!assigned.Add(start))
                return;
            var contents = new List<NeBinaryAddress> { start };
            var current = start;
            var terminator = outgoing[current];
            // The list pattern matches only when there is exactly one edge, and it is a
            // fallthrough with a target.
            while (terminator is [{ Kind: "Fallthrough", Target: { } next }]
                   && instructions.ContainsKey(next)
                   && !leaders.Contains(next)
                   && assigned.Add(next))
            {
                contents.Add(next);
                current = next;
                terminator = outgoing[current];
            }
            // The block's region entries are the union of the owning functions of all its
            // instructions.
            blocks.Add(new NeWholeProgramBlock(
                start,
                contents,
                contents.SelectMany(i => owners[i]).Distinct().Order().ToArray(),
                terminator));
        }
        foreach (var start in leaders.Order())
            AddBlock(start);
        // Any instruction left unclaimed after the leader pass gets its own block; together with
        // the assigned set, this puts every instruction in exactly one block.
        foreach (var address in instructions.Keys.Order())
            AddBlock(address);

        // A zero initial CS is treated as having no start address.
        NeBinaryAddress? startAddress = executable.NeHeader.InitialCs == 0
            ? null
            : new NeBinaryAddress(executable.NeHeader.InitialCs, executable.NeHeader.InitialIp);
        // Breadth-first walk over edges to discovered boundaries only. Ambiguous, unresolved and
        // import edges are not followed, so an instruction outside this set may still run.
        var reachableInstructions = new HashSet<NeBinaryAddress>();
        var worklist = new Queue<NeBinaryAddress>();
        // If the start address is not a decoded instruction start, nothing is marked reachable.
        if (startAddress is { } startup && instructions.ContainsKey(startup))
        {
            reachableInstructions.Add(startup);
            worklist.Enqueue(startup);
        }
        while (worklist.TryDequeue(out var current))
        {
            foreach (var edge in outgoing[current])
            {
                if (edge.TargetStatus != "DiscoveredInstructionBoundary" || edge.Target is not { } target
                    || !instructions.ContainsKey(target) || !reachableInstructions.Add(target))
                    continue;
                worklist.Enqueue(target);
            }
        }
        // Only entries with at least one evidence string of the listed prefixes become roots. Each
        // root records whether a function was analyzed at its address and whether the startup walk
        // reached it.
        var roots = graph.Entries.Where(e => e.Evidence.Any(v =>
            v.StartsWith("NE", StringComparison.Ordinal)
            || v.StartsWith("ApiCallback:", StringComparison.Ordinal)
            || v.StartsWith("CodePointerCandidate", StringComparison.Ordinal)
            || v == "ExternalDebugSymbol")).Select(e => new NeWholeProgramRoot(
            e.Address,
            e.Names,
            e.Evidence,
            graph.Functions.Any(f => f.Address == e.Address),
            reachableInstructions.Contains(e.Address)
                ? "ReachedByResolvedStartupControlFlow"
                : "NotReachedByResolvedStartupControlFlow")).ToArray();

        // Each resolved table slot is treated as a 2-byte word; both bytes are tagged with the
        // site of the table that read them.
        var dataEvidence = new Dictionary<NeBinaryAddress, SortedSet<string>>();
        foreach (var table in tables.Where(t => t.Resolved))
            foreach (var entry in table.Entries)
                foreach (var offset in Enumerable.Range(0, 2))
                {
                    var address = entry.Slot with { Offset = (ushort)(entry.Slot.Offset + offset) };
                    if (!dataEvidence.TryGetValue(address, out var evidence))
                        dataEvidence.Add(address, evidence = new(StringComparer.Ordinal));
                    evidence.Add("VerifiedJumpTable:" + table.Site.Identity);
                }

        var regions = new List<NeCodeRegion>();
        var discoveredBytes = 0L;
        var verifiedDataBytes = 0L;
        var conflictingBytes = 0L;
        var unknownBytes = 0L;
        foreach (var segment in executable.Segments.Where(s => !s.IsData))
        {
            (string Classification, string[] Evidence) Byte(int offset)
            {
                var address = new NeBinaryAddress(segment.Index, (ushort)offset);
                byteOwners.TryGetValue(address, out var owns);
                dataEvidence.TryGetValue(address, out var data);
                var ambiguous = owns?.Count > 1 || owns?.Count > 0 && data is not null;
                var evidence = Array.Empty<string>()
                    .Concat(owns?.Select(i => "DecodedInstruction:" + i.Identity) ?? [])
                    .Concat(data ?? new SortedSet<string>(StringComparer.Ordinal))
                    .Order(StringComparer.Ordinal).ToArray();
                return (ambiguous ? "AmbiguousCodeData" : owns?.Count > 0 ? "DiscoveredInstruction"
                    : data is not null ? "VerifiedEmbeddedData" : "Unresolved", evidence);
            }
            // Adjacent bytes merge only while classification and evidence both match. Two adjacent
            // instructions therefore form two regions, since their DecodedInstruction tags differ,
            // while an unclassified gap with empty evidence forms one Unresolved region.
            for (var offset = 0; offset < segment.FileLength;)
            {
                var first = Byte(offset);
                var end = offset + 1;
                for (; end < segment.FileLength; end++)
                {
                    var next = Byte(end);
                    if (next.Classification != first.Classification || !next.Evidence.SequenceEqual(first.Evidence))
                        break;
                }
                // Each byte falls in exactly one region, so the four counters sum to the segments'
                // total file length.
                var length = end - offset;
                if (first.Classification == "DiscoveredInstruction") discoveredBytes += length;
                else if (first.Classification == "VerifiedEmbeddedData") verifiedDataBytes += length;
                else if (first.Classification == "AmbiguousCodeData") conflictingBytes += length;
                else unknownBytes += length;
                // Hex is taken from the original file bytes at the segment's file offset, not from
                // decoded instructions.
                regions.Add(new NeCodeRegion(
                    segment.Index,
                    offset,
                    length,
                    Convert.ToHexString(image.AsSpan(segment.FileOffset + offset, length)),
                    first.Classification,
                    first.Evidence));
                offset = end;
            }
        }

        // The run counts as complete only when the analyzer reported none of the three limit
        // diagnostics.
        var completed = !graph.Diagnostics.Any(d => d.Code is "FunctionLimit" or "InstructionLimit" or "AnalysisLimit");
        // Resources are numbered from 1 in table order. A numeric type id in the listed set is
        // labeled standard; any other id, or a named type with no id, is labeled opaque.
        var resourceReferences = executable.Resources.Select((r, index) => new NeResourceCodeReferenceAudit(
            index + 1,
            r.Type.Id is 1 or 2 or 3 or 4 or 5 or 6 or 7 or 9 or 12 or 14
                ? "StandardResourceNoDirectProcedureAddress" : "OpaqueResourceUnresolved",
            "Resource type " + (r.Type.Id?.ToString() ?? r.Type.Name)
            + "; standard Win16 resource identifiers/names are not segment:offset procedure pointers. "
            + "No raw byte scan promotes resource data to code; opaque formats require verified metadata.")).ToArray();
        // The summary's unresolved count is the number of distinct sites with any edge status
        // starting with Unresolved; Ambiguous and RuntimeReturnFrame edges are not counted. The
        // final summary flag is always false here.
        return new NeWholeProgramDiscovery(
            "NeWholeProgramDiscovery.v1",
            executable.Sha256,
            image.Length,
            "Original-byte recursive discovery from all evidenced entries, including code targets established "
            + "by verified register-API contracts, not an explicit application function list. Relocation-backed "
            + "code pointers are candidates, not proof that executable-segment data is code. RegionEntries "
            + "describe shared traversal regions, not unique function ownership. All instruction "
            + "interpretations, unresolved bytes, dynamic targets and opaque resources are "
            + "retained. NotReachedByResolvedStartupControlFlow is not proof of unreachability. "
            + "WorklistExhausted means bounded traversal finished, not that all indirect control flow or instruction "
            + "lowering is supported. This report cannot authorize native translation.",
            startAddress,
            new NeWholeProgramSummary(
                roots.Length,
                roots.Count(r => r.Visited),
                graph.Functions.Count,
                instructions.Count,
                blocks.Count,
                blocks.Count(b => b.RegionEntries.Count > 1),
                tables.Length,
                distinctEdges
                    .Where(e => e.TargetStatus.StartsWith("Unresolved", StringComparison.Ordinal))
                    .Select(e => e.Site).Distinct().Count(),
                discoveredBytes,
                verifiedDataBytes,
                conflictingBytes,
                unknownBytes,
                completed,
                false),
            roots,
            instructions.Values.OrderBy(i => i.Address).Select(i => new NeWholeProgramInstruction(
                i,
                owners[i.Address],
                ClassifyTarget(i.Address) == "AmbiguousInstructionBoundary")).ToArray(),
            distinctEdges,
            blocks.OrderBy(b => b.Address).ToArray(),
            regions,
            tables,
            resourceReferences,
            graph);
    }
}
