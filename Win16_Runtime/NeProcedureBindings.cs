/*
 * Classifies the imports of a parsed NE executable and binds the usable ones for a single load.
 * Discover groups relocations by import reference, checks each group against the module table and
 * its raw ordinal or name target, then passes valid groups to Classify. Classify tries the API
 * registry, then optional export contracts, then an embedded list of known exports.
 * NeProcedureBindings runs Discover with contracts enabled, stores constant values and dispatcher
 * addresses in two dictionaries, and records a binding status per import. Resolve and
 * ResolveConstant read those dictionaries until Dispose clears them.
 */
using System.Text.Json;
using Translator.Binary;

namespace Win16_Runtime;

/// <summary>Concrete original import site discovered while loading an NE executable.</summary>
public sealed record NeImportSite(
    int RelocationFileOffset,
    int SegmentIndex,
    ushort Offset,
    bool RelocationSupported);

/// <summary>Original module/name/ordinal fact and its mechanically bounded status.</summary>
public sealed record NeDiscoveredImport(
    NeImportReference Original,
    NeImportSupport Support,
    string? ResolvedIdentity,
    Win16ApiMetadata? Api,
    string Diagnostic,
    IReadOnlyList<NeImportSite> Sources,
    Win16CodeAddress? BoundAddress = null,
    string BindingStatus = "NotBound")
{
    /// <summary>Resolved 16-bit value for constant ordinal contracts.</summary>
    public ushort? ConstantValue { get; init; }
}

/// <summary>
/// One entry of the embedded known-export list, read with default JsonSerializer options; Source is
/// carried into the diagnostic text.
/// </summary>
public sealed record Win16KnownExport(
    string Module,
    string Name,
    ushort Ordinal,
    string Source);

public static class NeImportResolver
{
    /// <summary>
    /// Built once when the class is first used; if loading throws, the type initializer fails and
    /// later uses of the class fail too.
    /// </summary>
    private static readonly IReadOnlyList<Win16KnownExport> _knownExports = LoadKnownExports();

    private static IReadOnlyList<Win16KnownExport> LoadKnownExports()
    {
        using var stream = typeof(NeImportResolver).Assembly.GetManifestResourceStream("Win16.Runtime.Win16KnownExports.json")
            ?? throw new InvalidDataException("Known Win16 export identities are missing.");
        // A JSON null literal yields null and throws here; an empty array is accepted and simply
        // matches nothing.
        var exports = JsonSerializer.Deserialize<Win16KnownExport[]>(stream)
            ?? throw new InvalidDataException("Known Win16 export identities are invalid.");
        return Array.AsReadOnly(exports);
    }

    /// <summary>
    /// Classifies one original NE import and states exactly what has been proven.  No name or ordinal is
    /// converted into an unproven address; unknown, invalid or known-but-unimplemented cases fail closed.
    /// </summary>
    public static NeDiscoveredImport Classify(
        NeImportReference import,
        IReadOnlyList<NeImportSite>? sources = null,
        bool includeExportContracts = false)
    {
        sources ??= [];
        // The null comparison rejects both "neither set" and "both set", so exactly one of Name or
        // Ordinal identifies the procedure; module indices start at 1.
        if (import.ModuleIndex < 1 || string.IsNullOrWhiteSpace(import.Module) ||
            (import.Name is null) == (import.Ordinal is null) || import.Name == "" || import.Ordinal == 0)
            return new(import, NeImportSupport.InvalidImportReference, null, null,
                "Invalid module or procedure identity", sources);

        // Registry lookup wins over contracts and the known list, so an import matched here never
        // reaches them.
        var api = Win16ApiRegistry.Find(import.Module, import.Name, import.Ordinal);
        if (api is not null)
            return new(import, api.Supported ? NeImportSupport.SupportedRuntimeService : NeImportSupport.KnownUnsupportedService,
                api.Identity.CanonicalName, api,
                api.Supported ? "Registry contract supported; runtime registration required" : "API adapter is not implemented", sources);

        // Contracts are consulted only on request, so a default call never yields ConstantExport.
        var contract = includeExportContracts ? Win16ExportContracts.Find(import) : null;
        if (contract is not null)
        {
            return new(import, contract.Kind == "Constant" ? NeImportSupport.ConstantExport : NeImportSupport.KnownUnsupportedService,
                $"{contract.Module}.{contract.Name}", null,
                contract.Kind == "Constant"
                    ? "Verified constant export; apply original word offset relocation, never register a procedure"
                    : "Verified Win16 ABI evidence; whole-task compatibility adapter not certified by identity lookup", sources);
        }

        // Module matches ignore case; an ordinal import compares only ordinals, a named import
        // only names, and the first listed match wins.
        var known = _knownExports.FirstOrDefault(e => string.Equals(e.Module, import.Module, StringComparison.OrdinalIgnoreCase) &&
            (import.Ordinal is { } ordinal ? e.Ordinal == ordinal : string.Equals(e.Name, import.Name, StringComparison.OrdinalIgnoreCase)));
        if (known is not null)
        {
            return new(import, NeImportSupport.KnownUnsupportedService, $"{known.Module}.{known.Name}", null,
                "Known export has no implemented API adapter; identity source: " + known.Source, sources);
        }

        return new(import, NeImportSupport.UnknownImport, null, null,
            "No verified registry/export identity for " + import.Identity + "; provide verified metadata and a runtime adapter", sources);
    }

    /// <summary>
    /// RawTarget1 must be the module index; for ordinal relocations RawTarget2 is the ordinal
    /// itself, for name relocations it is an offset into the imported-names table that must hold
    /// the same name. Other target kinds never match.
    /// </summary>
    private static bool MatchesOriginalReference(NeRelocation record, NeImportReference import, NeExecutable executable)
    {
        if (record.RawTarget1 != import.ModuleIndex) return false;
        return record.TargetKind switch
        {
            NeRelocationTargetKind.ImportOrdinal => import.Name is null && import.Ordinal == record.RawTarget2,
            NeRelocationTargetKind.ImportName => import.Ordinal is null && executable.ImportedNames.Any(n => n.TableOffset == record.RawTarget2 && n.Name == import.Name),
            _ => false
        };
    }

    /// <summary>Discovers unique imports from an actual parsed NE executable, preserving all original sites.</summary>
    public static IReadOnlyList<NeDiscoveredImport> Discover(NeExecutable executable, bool includeExportContracts = false)
    {
        var results = new List<NeDiscoveredImport>();
        // Relocations without an import are skipped; grouping uses record equality, so identical
        // references from different relocations merge into one result.
        foreach (var grouped in executable.Relocations.Where(r => r.Import is not null).GroupBy(r => r.Import!))
        {
            var source = grouped.Key;
            var module = executable.ModuleReferences.FirstOrDefault(m => m.Index == source.ModuleIndex);
            // One site per source offset: a relocation listing offsets 0x10 and 0x24 gives two
            // sites sharing its file offset, segment and supported flag.
            var sites = grouped.SelectMany(r => r.SourceOffsets.Select(offset => new NeImportSite(
                r.SourceFileOffset, r.SourceSegmentIndex, offset, r.Supported))).ToArray();
            // The module name is compared case-sensitively here, and a single disagreeing
            // relocation marks the whole group invalid.
            if (module is null || module.Name != source.Module || grouped.Any(r => !MatchesOriginalReference(r, source, executable)))
            {
                results.Add(new(source, NeImportSupport.InvalidImportReference, null, null,
                    "Import disagrees with its original module/name/ordinal reference", sites));
                continue;
            }
            results.Add(Classify(source, Array.AsReadOnly(sites), includeExportContracts));
        }
        return results.AsReadOnly();
    }
}

/// <summary>
/// Per-load mapping from proven original imports to this dispatcher's actual synthetic code addresses.
/// </summary>
public sealed class NeProcedureBindings : IDisposable
{
    /// <summary>
    /// Keyed by record equality of the reference, matching the grouping used by Discover.
    /// </summary>
    private readonly Dictionary<NeImportReference, Win16CodeAddress> _addresses = [];
    private readonly Dictionary<NeImportReference, ushort> _constants = [];
    private bool _disposed;

    public IReadOnlyList<NeDiscoveredImport> Imports { get; }

    public NeProcedureBindings(NeExecutable executable, Win16CallDispatcher dispatcher)
    {
        var unique = new List<NeDiscoveredImport>();
        // Discover yields each reference once, so the Add calls below cannot meet a duplicate key.
        foreach (var import in NeImportResolver.Discover(executable, includeExportContracts: true))
        {
            if (import.Support == NeImportSupport.ConstantExport)
            {
                // ConstantExport comes only from a non-null contract lookup, so repeating the
                // lookup is expected to succeed.
                var contract = Win16ExportContracts.Find(import.Original)!;
                // Every relocation of this import must have raw address type 5; one exception
                // aborts construction of the whole binding set.
                if (executable.Relocations.Any(r => r.Import == import.Original && r.RawAddressType != 5))
                    throw new NotSupportedException("Constant export requires a verified 16-bit offset relocation.");
                _constants.Add(import.Original, contract.ConstantValue!.Value);
                unique.Add(import with { ConstantValue = contract.ConstantValue, BindingStatus = "ConstantRelocation" });
            }
            else if (import.Support == NeImportSupport.SupportedRuntimeService && dispatcher.TryResolveApi(import.Api!, out var address))
            {
                _addresses.Add(import.Original, address);
                unique.Add(import with { BoundAddress = address, BindingStatus = "Bound" });
            }
            else
            {
                // The with-expression keeps the original classification and sites, changing only
                // status and diagnostic.
                unique.Add(import with
                {
                    BindingStatus = import.Support == NeImportSupport.SupportedRuntimeService ? "RuntimeServiceUnavailable" : "Unsupported",
                    Diagnostic = import.Support == NeImportSupport.SupportedRuntimeService
                        ? import.Diagnostic + "; register its existing runtime adapter with the dispatcher (GDI/USER require Windows)"
                        : import.Diagnostic
                });
            }
        }
        Imports = unique.AsReadOnly();
    }

    public Win16CodeAddress? Resolve(NeImportReference import)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Constant exports and unbound imports are absent from this map and return null.
        return _addresses.TryGetValue(import, out var address) ? address : null;
    }

    public ushort? ResolveConstant(NeImportReference import)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only constant exports appear here, so procedure imports return null.
        return _constants.TryGetValue(import, out var value) ? value : null;
    }

    public void Dispose()
    {
        // Repeated calls are harmless; Imports remains readable after disposal while both lookups
        // throw.
        _disposed = true;
        _addresses.Clear();
        _constants.Clear();
    }
}
