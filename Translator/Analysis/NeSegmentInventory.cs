using System.Collections.Generic;
using Translator.Binary;

namespace Translator.Analysis;

/// <summary>
/// Describes one classified byte range within an NE segment.
/// </summary>
/// <param name="Offset">The byte offset.</param>
/// <param name="Length">The byte length.</param>
/// <param name="Classification">The stable range classification label.</param>
/// <param name="Evidence">The deterministic evidence explaining the classification.</param>
public sealed record NeInventoryRange(int Offset, int Length, string Classification, string Evidence);

/// <summary>
/// Aggregates deterministic byte-accountability totals for loaded NE segments.
/// </summary>
/// <param name="TotalSegmentBytes">The total byte length of all loaded segments.</param>
/// <param name="TotalExecutableSegmentBytes">The total byte length of loaded executable code segments.</param>
/// <param name="InstructionBytes">The classified instruction bytes.</param>
/// <param name="EmbeddedDataBytes">The classified embedded data bytes.</param>
/// <param name="PaddingBytes">The classified padding bytes.</param>
/// <param name="AmbiguousBytes">The classified ambiguous bytes.</param>
/// <param name="UnresolvedBytes">The rejected or unclassified remainder bytes.</param>
/// <param name="UnreachableCodeBytes">The decoder-completeness-only code remainder bytes.</param>
/// <param name="OverlappingClassificationBytes">The measured byte overlap across classified ranges.</param>
/// <param name="InstructionCoveragePercent">The current code coverage percentage.</param>
/// <param name="Denominator">The stable coverage denominator contract.</param>
public sealed record NeInventoryCoverage(
    long TotalSegmentBytes,
    long TotalExecutableSegmentBytes,
    long InstructionBytes,
    long EmbeddedDataBytes,
    long PaddingBytes,
    long AmbiguousBytes,
    long UnresolvedBytes,
    long UnreachableCodeBytes,
    long OverlappingClassificationBytes,
    double InstructionCoveragePercent,
    string Denominator);

/// <summary>
/// Describes deterministic attribution for one loaded NE segment.
/// </summary>
/// <param name="Segment">The source segment.</param>
/// <param name="SegmentType">The classified segment type label.</param>
/// <param name="Ranges">The ordered byte ranges.</param>
/// <param name="EntryReferences">The entry-table proof records that target this segment.</param>
/// <param name="ExportedEntries">The nonempty entry-table records exported by name or ordinal.</param>
/// <param name="Relocations">The fixup-table proof records for this segment.</param>
/// <param name="ImportedReferences">The resolved imported references that reach out of this segment.</param>
public sealed record NeSegmentInventory(
    NeSegment Segment,
    string SegmentType,
    IReadOnlyList<NeInventoryRange> Ranges,
    IReadOnlyList<NeEntry> EntryReferences,
    IReadOnlyList<NeEntry> ExportedEntries,
    IReadOnlyList<NeRelocation> Relocations,
    IReadOnlyList<NeImportReference> ImportedReferences);
