using System.Collections.Generic;
using Translator.Binary;
using Win16_Runtime;

namespace Translator.Analysis;

/// <summary>
/// Contract may be null, so an import without a known contract still gets a row. The flags default
/// to false and ImplementationStatus to unsupported, so a row that sets none of them reads as
/// uncertified. Sources are caller sites, which show provenance rather than execution.
/// </summary>
public sealed record NeImportContractRow(
    NeImportReference Original,
    Win16ExportContract? Contract,
    Win16ServiceCoverage Status,
    string Marshalling,
    string Handles,
    string Callbacks,
    string NativeEquivalent,
    string Implementation,
    IReadOnlyList<NeImportSite> Sources)
{
    /// <summary>The service-table entry this row audits.</summary>
    public Win16_Runtime.Win16TaskServiceBinding? Binding { get; init; }

    /// <summary>
    /// unsupported is a defined row for every declared service so a missed
    /// import cannot disappear from the global matrix.
    /// </summary>
    public string ImplementationStatus { get; init; } = "unsupported";

    /// <summary>
    /// True when the native payload exports both the dispatcher and this row's binding.
    /// That alone does not certify native dispatch or whole-program evidence.
    /// </summary>
    public bool NativeDispatcherBound { get; init; }

    /// <summary>
    /// False keeps the certification fail-closed until a real owner installs
    /// the whole service table rather than wrapping an ordinal-zero procedure.
    /// </summary>
    public bool ManagedWholeProgramOwnerWired { get; init; }

    /// <summary>
    /// Windows execution is outside this product boundary.
    /// </summary>
    public bool WindowsVerified { get; init; }

    /// <summary>
    /// Caller sites are provenance for the original DLL->ordinal import table,
    /// not evidence that this particular run reached the service.
    /// </summary>
    public string OriginalCodeEvidence { get; init; } =
        "Not certified by inventory; caller fixups are provenance, not execution evidence.";
}
