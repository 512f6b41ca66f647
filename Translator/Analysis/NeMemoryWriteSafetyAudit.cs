/*
 * Immutable records for an audit of memory writes in an NE executable: one record per write site
 * with its addressing and risk flags, one per pointer storage location with a policy string, and a
 * summary that holds the counts, both lists, read-only code regions and evidence strings.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Cryptography;
using Iced.Intel;
using Translator.Binary;
using Win16_Runtime;

namespace Translator.Analysis;

/// <summary>
/// Width and the flags are stored as given; nothing here checks them against ProvenTargets.
/// </summary>
public sealed record NeMemoryWriteSite(
    NeBinaryAddress Site,
    string Instruction,
    string SegmentRegister,
    int Width,
    string Addressing,
    IReadOnlyList<NeBinaryAddress> ProvenTargets,
    bool RuntimeSelectorOrOffset,
    bool ExecutableTarget,
    bool PossibleProcedurePointerUpdate);

public sealed record NePointerStorage(
    NeBinaryAddress Site,
    string Instruction,
    string SegmentRegister,
    ulong Displacement,
    bool Indexed,
    string Policy);

/// <summary>
/// The write counts are separate fields, so they can differ from the Writes list length.
/// </summary>
public sealed record NeMemoryAudit(
    string Format,
    string ExecutableSha256,
    string Policy,
    int InstructionsAudited,
    int MemoryWriteInstructions,
    int MemoryWriteAccesses,
    int ProvenExecutableWriteAccesses,
    int RuntimeGuardedWriteAccesses,
    bool StaticResolutionRequired,
    bool ProvesAbsenceOfAllExecutableWrites,
    IReadOnlyList<NeMemoryWriteSite> Writes,
    IReadOnlyList<NePointerStorage> ProcedurePointerSources,
    IReadOnlyList<NeCodeRegion> ReadonlyCodeTables,
    IReadOnlyList<string> Evidence);
