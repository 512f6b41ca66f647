/*
 * Builds an import-contract report for a 16-bit NE executable. Build parses the image, discovers
 * its imports in ordinal identity order, and turns each import into a row. For each row it looks
 * up a pinned export contract and a task service binding, and these decide the coverage class, the
 * descriptive texts and the native-binding flags. It also searches the file bytes of initialized
 * data segments for a fixed list of multimedia procedure names. When a second image is supplied,
 * it audits that image as the utility dependency. The resulting record stores the counts it is
 * given, while its computed properties read the rows, the bundled native runtime and the procedure
 * table again on each access.
 */
using System.Security.Cryptography;
using System.Text;
using Translator.Binary;
using Win16_Runtime;

namespace Translator.Analysis;

/// <summary>
/// Build always passes false for CompleteApplicationServiceCoverage. The positional counts are
/// stored as given, but the members below derive their values from Imports and
/// DynamicProcedureNames on every read. A copy made with other rows therefore changes those members
/// but not the stored counts.
/// </summary>
public sealed record NeImportContractAudit(
    string Format,
    string ExecutableSha256,
    string Policy,
    int TotalImports,
    int VerifiedContracts,
    int CallableImports,
    int ConstantExports,
    int UnknownIdentities,
    int ImplementedButNotExercised,
    int RecognizedButUnsupported,
    bool CompleteApplicationServiceCoverage,
    IReadOnlyList<NeImportContractRow> Imports,
    IReadOnlyList<string> DynamicProcedureNames)
{
    /// <summary>
    /// Build leaves this null when no utility image is passed, and otherwise fills it from that
    /// image's own audit.
    /// </summary>
    public NeUtilityDependencyAudit? UtilityDependency { get; init; }

    /// <summary>
    /// Binding is looked up by the original identity whatever the coverage class. A row classed as
    /// a constant export or an unknown identity therefore still counts here if the binding table
    /// holds its identity.
    /// </summary>
    public int SourceAdapters =>
        Imports.Count(i => i.Binding is not null);

    /// <summary>
    /// This counts rows whose binding resolves to a native export, independent of the Windows
    /// verification counted below.
    /// </summary>
    public int NativeBoundUnverified =>
        Imports.Count(i => i.NativeDispatcherBound);

    /// <summary>
    /// Build takes this flag from Win16TaskServiceBindings.IsManagedOwnerWired for each row's
    /// original identity.
    /// </summary>
    public int ManagedOwnerAdapters =>
        Imports.Count(i => i.ManagedWholeProgramOwnerWired);

    /// <summary>
    /// Build never sets WindowsVerified, so this count is zero in the reports it produces.
    /// </summary>
    public int WindowsVerifiedAdapters =>
        Imports.Count(i => i.WindowsVerified);

    /// <summary>
    /// Fixed at zero; the rows carry no production verification to count.
    /// </summary>
    public int ProductionVerifiedAdapters => 0;

    /// <summary>
    /// The hash is computed again on each read, from the bundled runtime bytes, as lowercase hex.
    /// </summary>
    public string NativePayloadSha256 =>
        Convert.ToHexString(SHA256.HashData(NativeWholeTaskRuntime.Bytes)).ToLowerInvariant();

    /// <summary>
    /// Recomputed on every read, and it throws there rather than during Build if a name has no
    /// matching procedure.
    /// </summary>
    public IReadOnlyList<NeDynamicServiceAudit> DynamicServices =>
        DynamicProcedureNames.Select(identity =>
        {
            // Single throws unless exactly one MMSYSTEM procedure matches, so every candidate name
            // in the builder must exist once in Win16TaskModules.Procedures.
            var procedure = Win16TaskModules.Procedures
                .Single(p => $"MMSYSTEM.{p.Proc}" == identity);
            // Each entry pairs the name with the procedure's code, native target and cleanup byte
            // count. It also records whether the bundled runtime exports the shared multimedia
            // service entry, so a missing export shows as false here instead of throwing.
            return new NeDynamicServiceAudit(
                identity,
                procedure.Code,
                procedure.Native,
                procedure.CleanupBytes,
                "__win16_mm_service",
                NativeWholeTaskRuntime.Exports.ContainsKey("__win16_mm_service"),
                "implemented/unverified",
                "Name bytes in initialized application data; module adapter uses a fixed precompiled entry. " +
                "This is not an original execution trace.",
                "Native module/provider installation, full caller/flag/structure coverage, audio assets and Windows execution remain required.");
        }).ToArray();

    /// <summary>
    /// Rebuilt on each read. The WEP4UTIL hash comes from the first contract of that module, and
    /// First throws if Win16ExportContracts.All has none.
    /// </summary>
    public IReadOnlyList<NeServiceDependency> Dependencies =>
    [
        new("WEP4UTIL",
            Win16ExportContracts.All.First(c => c.Module == "WEP4UTIL").SourceSha256,
            "Pinned utility compatibility/resource input. Never loaded as a native 16-bit module.",
            "Consult UtilityDependency when a DLL is supplied and the package manifest for embedded resources and runtime dependencies; import inventory alone does not verify packaging."),
        new("MMSYSTEM",
            "Original names only; host native implementation is WINMM.dll",
            "Approved dynamic procedures use fixed compiled guest entries and typed conversion to WinMM.",
            "Original feature traces, all multimedia operands, companion audio assets and Windows verification remain incomplete.")
    ];

    /// <summary>
    /// A fixed text, identical in every report.
    /// </summary>
    public string RemainingIntegration =>
        "The production packager installs native task providers and import thunks. " +
        "This inventory verifies declarations and exported routes only; complete operand and feature support requires execution evidence.";
}

/// <summary>
/// Holds no state. Each Build call parses its input afresh, and the sorting makes two calls on the
/// same bytes list their rows in the same order.
/// </summary>
public static class NeImportContractAuditBuilder
{
    /// <summary>
    /// image is the NE executable and is used both for parsing and for the raw data-segment search.
    /// utilityImage only feeds UtilityDependency.
    /// </summary>
    public static NeImportContractAudit Build(
        byte[] image,
        byte[]? utilityImage = null)
    {
        // The parsed executable supplies the input for import discovery, the SHA-256 placed in the
        // report and the segment table used by the name search.
        var executable = new NeExecutableReader().Read(image);
        // Ordinal ordering keeps row order identical across cultures and runs, so two reports of
        // the same image compare line by line.
        var discovered = NeImportResolver.Discover(executable, includeExportContracts: true)
            .OrderBy(i => i.Original.Identity, StringComparer.Ordinal)
            .ToArray();
        // Produces one row per discovered import with no filtering, so TotalImports equals the
        // discovered count.
        var imports = discovered.Select(i =>
            {
                // A null result is the only path to UnknownIdentity, and it makes the
                // contract-derived texts fall back to Unknown or to the no-callback wording.
                var contract = Win16ExportContracts.Find(i.Original);
                // Order matters: a constant export is classed as ConstantExport even if a binding
                // exists for its identity, and only non-constant contracts are checked against the
                // bindings.
                var coverage = contract is null
                    ? Win16ServiceCoverage.UnknownIdentity
                    : contract.Kind == "Constant" ? Win16ServiceCoverage.ConstantExport :
                        Win16TaskServiceBindings.All.ContainsKey(contract.Identity)
                            ? Win16ServiceCoverage.ImplementedButNotExercised
                            : Win16ServiceCoverage.RecognizedButUnsupported;
                // The stack offset is 4 plus two bytes per stack word, so StackWord 0 gives SP+4
                // and StackWord 3 gives SP+10. OriginalType is shown when present and WireType
                // otherwise, and the arguments are joined with semicolons.
                var arguments = contract is null ? "Unknown" : string.Join("; ",
                    contract.Arguments.Select(a =>
                        $"{a.Name}: {a.OriginalType ?? a.WireType}, {a.Bytes} bytes, SP+{4 + a.StackWord * 2}; {a.Marshalling}"));
                // The same text becomes every row's Handles column.
                var lifetime =
                    "16-bit task-owned identities; never native pointers. Per-service adapter must enforce type, lifetime and ownership; no generic Win32 signature forwarding.";
                // Seven contract names get the callback wording. With a null contract the Name
                // pattern cannot match, so unknown imports get the no-callback text.
                var callback = contract?.Name is "RegisterClass" or "CreateWindow" or "DialogBox" or "SetTimer" or
                               "MakeProcInstance" or "FreeProcInstance" or "GRAYDLGPROC"
                    ? "Original 16:16 compiled entries; preserve suspended CPU state and persistent task memory. Structure/message conversion required."
                    : "No direct callback argument; reentrancy still requires the task execution context.";
                // A null contract leaves the module switch on null, which falls through to
                // "Unknown".
                var nativeEquivalent = contract?.Kind == "Constant"
                    ? "No native function; NE word offset fixup receives constant 0x0413."
                    : contract?.Module switch
                    {
                        "USER" => "USER32; per-service Win16 structure/message/handle conversion required",
                        "GDI" => "GDI32; per-service Win16 structure/handle conversion required",
                        "WEP4UTIL" => "No one-to-one Win32 export; original DLL behavior requires verified compatibility implementation",
                        "KERNEL" => "Task memory/file/resource/module/profile compatibility; Win32 KERNEL32 equivalents require explicit adaptation",
                        _ => "Unknown"
                    };
                // UnknownIdentity and RecognizedButUnsupported share the default text, so the
                // Implementation column alone cannot tell them apart, although Status can.
                var status = coverage switch
                {
                    Win16ServiceCoverage.ConstantExport => "Original constant-export relocation; explicitly not callable",
                    Win16ServiceCoverage.ImplementedButNotExercised =>
                        "Source adapter present; consult Binding for native route, contract test references and operand limitations. This report certifies no Windows/production behavior.",
                    _ => "Whole-task adapter absent. Selective endpoints are not counted as complete application contracts."
                };
                // Binding and NativeDispatcherBound are looked up by Original.Identity, whereas
                // coverage was decided from contract.Identity. NativeDispatcherBound needs both a
                // binding entry and a passing IsNativeBound check against the runtime exports.
                // ImplementationStatus maps coverage three ways, and unknown identities read
                // unsupported.
                return new NeImportContractRow(
                    i.Original,
                    contract,
                    coverage,
                    arguments,
                    lifetime,
                    callback,
                    nativeEquivalent,
                    status,
                    i.Sources)
                {
                    Binding = Win16TaskServiceBindings.All.GetValueOrDefault(i.Original.Identity),
                    ImplementationStatus = coverage == Win16ServiceCoverage.ConstantExport ? "constant" :
                        coverage == Win16ServiceCoverage.ImplementedButNotExercised ? "implemented/unverified" :
                        "unsupported",
                    NativeDispatcherBound = Win16TaskServiceBindings.All.TryGetValue(i.Original.Identity, out var native) &&
                                            Win16TaskServiceBindings.IsNativeBound(native, NativeWholeTaskRuntime.Exports),
                    ManagedWholeProgramOwnerWired = Win16TaskServiceBindings.IsManagedOwnerWired(i.Original.Identity)
                };
            })
            .ToArray();

        // The trailing NUL means a candidate matches only where the name ends, not where it is
        // followed by more characters. Results keep this list's order, not file order.
        var dynamicCandidates = new[]
            {
                "sndPlaySound", "mciSendCommand", "mciGetErrorString",
                "midiOutGetNumDevs", "waveOutGetNumDevs"
            }
            .Where(name => executable.Segments
                .Where(s => s.IsData && s.FileLength > 0)
                .Any(segment => image.AsSpan(segment.FileOffset, segment.FileLength)
                    .IndexOf(Encoding.ASCII.GetBytes(name + '\0')) >= 0))
            .Select(name => "MMSYSTEM." + name)
            .ToArray();

        // The four coverage counts together equal TotalImports, because each row carries exactly
        // one coverage value. CallableImports is VerifiedContracts minus the constant exports.
        return new NeImportContractAudit(
            "NeImportContracts.v2",
            executable.Sha256,
            "Original relocation identities select pinned ABI evidence. Names, prototypes and selective adapters " +
            "never imply whole-task implementation. No import is called unreachable without proof. " +
            "Candidate procedure names are retained only when their NUL-terminated bytes occur in initialized original data; " +
            "string presence alone is not a call-site or signature proof. Runtime target strings additionally require dynamic " +
            "module contracts. Register procedures and constants are not ordinary Pascal APIs.",
            imports.Length,
            imports.Count(i => i.Contract is not null),
            imports.Count(i => i.Contract is not null && i.Contract.Kind != "Constant"),
            imports.Count(i => i.Status == Win16ServiceCoverage.ConstantExport),
            imports.Count(i => i.Status == Win16ServiceCoverage.UnknownIdentity),
            imports.Count(i => i.Status == Win16ServiceCoverage.ImplementedButNotExercised),
            imports.Count(i => i.Status == Win16ServiceCoverage.RecognizedButUnsupported),
            false,
            imports,
            dynamicCandidates)
        {
            UtilityDependency = utilityImage is null
                ? null
                : NeUtilityDependencyAuditBuilder.Build(utilityImage)
        };
    }
}
