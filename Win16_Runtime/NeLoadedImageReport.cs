/*
 * Serializable summary of one loaded NE image: hash, ABI version, byte total, startup registers,
 * segment mappings and relocation outcomes, plus a memory backend and imports that initializers
 * can set.
 */
using System.Text.Json.Serialization;

namespace Win16_Runtime;

public sealed record NeLoadedImageReport(string Sha256, int MachineStateAbiVersion, long AllocatedBytes,
    NeStartupRegisters InitialRegisters, IReadOnlyList<NeSegmentMapping> Segments, bool FullyRelocated,
    IReadOnlyList<NeAppliedRelocation> Relocations)
{
    [JsonInclude] public string MemoryBackend { get; init; } = "Managed";
    [JsonInclude] public IReadOnlyList<NeDiscoveredImport> Imports { get; init; } = [];
}
