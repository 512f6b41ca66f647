/*
 * Parses an NE image, records which named regions claim each file byte, and classifies every
 * allocated byte of each segment using instructions decoded from the startup CS:IP. Control-flow
 * analysis runs only when the startup CS:IP points into file-backed code, so without it every code
 * byte stays unresolved. File claims accumulate in one sorted owner set per image byte through the
 * local AddFileRange. Per-byte label arrays for the file and for each segment are then merged into
 * half-open ranges by Ranges. Analysis diagnostics are deduplicated and sorted before being
 * returned with the coverage totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Translator.Binary;

namespace Translator.Analysis;

public static class NeExecutableInventoryBuilder
{
    public static NeExecutableInventory Build(byte[] image)
    {
        NeExecutable program = new NeExecutableReader().Read(image);
        // Holds one ordinal owner set per image byte, so later claims can overlap freely; an empty
        // image gives an empty array, and any nonzero claim then throws.
        var fileClaims = Enumerable.Range(0, image.Length)
            .Select(_ => new SortedSet<string>(StringComparer.Ordinal)).ToArray();
        // The header size is counted in 16-byte paragraphs, e.g. 4 paragraphs claim 64 bytes.
        AddFileRange(0, program.DosHeader.HeaderParagraphs * 16, "DosHeader");
        // Only a fixed 0x40 bytes from the header offset are claimed here, so tables after it stay
        // UnresolvedFileBytes unless a segment or resource range covers them.
        AddFileRange(program.NeHeader.FileOffset, 0x40, "NeHeader");
        foreach (NeResource r in program.Resources)
        {
            AddFileRange(r.FileOffset, r.Length, "Resource");
        }

        List<NeDiscoveryDiagnostic> diagnostics = new();
        NeProgramGraph? graph = null;
        NeMetadata metadata = program.NeHeader;
        // InitialCs is a 1-based segment number; analysis runs only when it names a code segment
        // and InitialIp lies within its file-backed bytes.
        if (metadata.InitialCs > 0 && metadata.InitialCs <= program.Segments.Count
            && !program.Segments[metadata.InitialCs - 1].IsData
            && metadata.InitialIp < program.Segments[metadata.InitialCs - 1].FileLength)
        {
            // The whole image goes in with a single start address, and diagnostics are gathered
            // from both the graph and each of its functions.
            graph = new NeProgramAnalyzer().Analyze(image,
                new NeBinaryAddress(metadata.InitialCs, metadata.InitialIp).Identity);
            diagnostics.AddRange(graph.Diagnostics);
            diagnostics.AddRange(graph.Functions.SelectMany(f => f.Diagnostics));
        }
        else
        {
            // Without a graph the instruction list below is empty, so every file-backed byte of a
            // code segment becomes Unresolved.
            diagnostics.Add(new NeDiscoveryDiagnostic("NoExecutableStartup",
                new NeBinaryAddress(1, 0),
                "No file-backed code entry; all executable bytes remain unresolved."));
        }
        // Two functions can decode the same instruction, which would count as two owners of its
        // bytes; exact duplicates are removed first, while same-address instructions of different
        // sizes stay separate and yield AmbiguousCodeData.
        NeInstructionInventory[] instructions = (graph?.Functions.SelectMany(f => f.Instructions) ?? [])
            .DistinctBy(i => (i.Address, i.Size, i.BytesHex)).ToArray();
        var segments = new List<NeSegmentInventory>();
        // These totals run across all segments; in the branches below overlaps is always
        // incremented together with ambiguous, so the two end equal.
        long verified = 0, ambiguous = 0, unresolved = 0, overlaps = 0;
        foreach (NeSegment segment in program.Segments)
        {
            int offset = segment.FileOffset;
            int length = segment.FileLength;
            AddFileRange(offset, length, $"Segment:{segment.Index}");
            // These relocations decide the claimed table size and supply the segment's
            // deduplicated import list.
            NeRelocation[] relocations = program.Relocations.Where(r => r.SourceSegmentIndex == segment.Index).ToArray();
            if (segment.HasRelocations)
            {
                int tableOffset = segment.FileOffset + segment.FileLength;
                // The table follows the segment's file data as a 2-byte count and then 8 bytes per
                // record, e.g. 3 relocations claim 26 bytes.
                AddFileRange(tableOffset, 2 + relocations.Length * 8, $"RelocationTable:{segment.Index}");
            }

            // Indexed by segment-relative offset; each entry lists the per-segment positions of
            // the instructions covering that byte, and null means no instruction does.
            var owners = new List<int>[segment.FileLength];
            int ownerIndex = 0;
            foreach (NeInstructionInventory instruction in instructions.Where(i => i.Address.SegmentIndex == segment.Index))
            {
                // Instruction bytes beyond the segment's file length are not recorded.
                for (int rel = instruction.Address.Offset;
                     rel < instruction.Address.Offset + instruction.Size && rel < owners.Length; rel++)
                {
                    (owners[rel] ??= []).Add(ownerIndex);
                }
                // Positions restart at zero for each segment, so owner ids are comparable only
                // within one segment.
                ownerIndex++;
            }
            // Sized by MemoryLength while owners uses FileLength; testing i >= FileLength first
            // keeps owners from being indexed past its end.
            string[] classes = new string[segment.MemoryLength];
            // For example, a code segment with FileLength 4, MemoryLength 6 and one 3-byte
            // instruction at offset 0 gives three VerifiedInstruction, one Unresolved and two
            // UninitializedData bytes; in a data segment, instructions never affect the labels.
            for (int i = 0; i < classes.Length; i++)
            {
                if (i >= segment.FileLength) { classes[i] = "UninitializedData"; }
                else if (segment.IsData) { classes[i] = "InitializedData"; }
                else if (owners[i]?.Count > 1) { classes[i] = "AmbiguousCodeData"; ambiguous++; overlaps++; }
                else if (owners[i]?.Count == 1) { classes[i] = "VerifiedInstruction"; verified++; }
                else { classes[i] = "Unresolved"; unresolved++; }
            }
            // Exported entries are passed again as a separate subset of the same array.
            NeEntry[] segmentEntries = program.EntryPoints.Where(e => e.SegmentIndex == segment.Index).ToArray();
            // Imports are deduplicated by identity and sorted ordinally, so the output order does
            // not depend on relocation order.
            segments.Add(new NeSegmentInventory(segment, segment.IsData ? "Data" : "Executable", Ranges(classes,
                c => c == "VerifiedInstruction" ? "Original-byte CFG decoding from NE initial CS:IP; not a native-lowering claim"
                    : c == "AmbiguousCodeData" ? "Distinct decoded instruction boundaries overlap"
                    : c == "InitializedData" ? "NE data-segment file payload"
                    : c == "UninitializedData" ? "Allocated tail beyond file payload; not original file bytes"
                    : "No verified interpretation; byte values alone do not establish code, embedded data or padding"),
                segmentEntries, segmentEntries.Where(e => e.Exported).ToArray(), relocations,
                relocations.Where(r => r.Import is not null).Select(r => r.Import!).DistinctBy(r => r.Identity)
                    .OrderBy(r => r.Identity, StringComparer.Ordinal).ToArray()));
        }
        // Owner sets are ordinally sorted, so shared bytes get a stable label such as
        // "DosHeader+NeHeader".
        string[] combined = fileClaims.Select(c => c.Count == 0 ? "UnresolvedFileBytes" : string.Join("+", c)).ToArray();
        // The coverage denominator uses file-backed code bytes only; for example, 300 verified of
        // 1200 gives 25.0, and a zero total reports 0 instead of dividing by zero.
        long executable = program.Segments.Where(s => !s.IsData).Sum(s => (long)s.FileLength);
        // combined has one label per image byte, so the file ranges span the full image length;
        // instructions are ordered by address and then size.
        return new NeExecutableInventory("NeExecutableInventory.v1", program.Sha256, image.Length,
            "Half-open ranges [Offset, Offset+Length). FileRanges partition the entire original file; segment ranges partition allocated memory. Executable coverage counts only file-backed executable-segment bytes. Only startup CFG evidence is used; no linear sweep, padding guesses, unreachable-code guesses or unverified metadata. Relocation sites are annotations, not automatically data. Zero counts mean no verified evidence, not proven absence.",
            program,
            instructions.OrderBy(i => i.Address).ThenBy(i => i.Size).ToArray(),
            Ranges(combined, _ => "Physical original-file ownership; combined labels preserve aliases; unresolved bytes are retained"),
            segments,
            new NeInventoryCoverage(program.Segments.Sum(s => (long)s.MemoryLength), executable,
                verified, 0, 0, ambiguous, unresolved, 0, overlaps,
                executable == 0 ? 0 : 100.0 * verified / executable,
                "TotalExecutableSegmentBytes = sum of file-backed lengths of NE code segments; allocated tails excluded; overlapping byte count is a subset of ambiguous bytes"),
            diagnostics.Distinct().OrderBy(d => d.Address).ThenBy(d => d.Code, StringComparer.Ordinal)
                .ThenBy(d => d.Message, StringComparer.Ordinal).ToArray());
        // Captures fileClaims, so it works only after that array exists; claims made before and
        // inside the segment loop all land in the same sets.
        void AddFileRange(int offset, int length, string owner)
        {
            // Every claimed range must lie inside the image: a byte past its end throws on
            // indexing, and checked makes an offset-plus-length overflow throw instead of
            // wrapping.
            for (int i = offset; i < checked(offset + length); i++) { fileClaims[i].Add(owner); }
        }
    }

    /// <summary>
    /// Calls evidence once per merged range, not once per byte, so its text depends only on the
    /// label.
    /// </summary>
    private static IReadOnlyList<NeInventoryRange> Ranges(string[] classifications, Func<string, string> evidence)
    {
        var ranges = new List<NeInventoryRange>();
        // Merges runs of equal adjacent labels, e.g. [A,A,B] gives (0,2,A) and (2,1,B); an empty
        // array gives no ranges.
        for (int start = 0; start < classifications.Length;)
        {
            int end = start + 1;
            while (end < classifications.Length && classifications[end] == classifications[start]) { end++; }
            ranges.Add(new NeInventoryRange(start, end - start, classifications[start], evidence(classifications[start])));
            start = end;
        }
        return ranges;
    }
}
