using System.Collections.Generic;

namespace Translator.Binary;

/// <summary>
/// Represents a 16-bit NE executable from one application image.
/// </summary>
/// <param name="FileSize">The total size in bytes of the executable file.</param>
/// <param name="Sha256">The SHA-256 hash of the executable file.</param>
/// <param name="DosHeader">The validated DOS header.</param>
/// <param name="NeHeader">The validated NE header.</param>
/// <param name="Segments">The parsed segment directory and descriptors.</param>
/// <param name="EntryPoints">The parsed NE entry point descriptors.</param>
/// <param name="ResidentNames">The parsed resident-name table.</param>
/// <param name="NonResidentNames">The parsed non-resident-name table.</param>
/// <param name="ImportedNames">The parsed imported-name table preserving byte offsets.</param>
/// <param name="ModuleReferences">The parsed module-reference table.</param>
/// <param name="Resources">The parsed resource directory and table descriptors.</param>
public sealed record NeExecutable(
    int FileSize,
    string Sha256,
    NeDosHeader DosHeader,
    NeMetadata NeHeader,
    IReadOnlyList<NeSegment> Segments,
    IReadOnlyList<NeEntry> EntryPoints,
    IReadOnlyList<NeName> ResidentNames,
    IReadOnlyList<NeName> NonResidentNames,
    IReadOnlyList<NeImportedName> ImportedNames,
    IReadOnlyList<NeModuleReference> ModuleReferences,
    IReadOnlyList<NeResource> Resources)
{
    /// <summary>
    /// Gets the parsed segment relocations.
    /// </summary>
    public IReadOnlyList<NeRelocation> Relocations { get; init; } = [];
}
