/*
 * Runs whole-program discovery over an NE executable and turns the result into a production
 * manifest, optionally paired with a development package. Gaps in the discovery summary become
 * diagnostics instead of exceptions, so a manifest is still returned. When a development package
 * is requested, the packager builds the image and a v2 manifest is returned with the package
 * manifest attached. Otherwise no executable is produced, and a v1 manifest records the pending
 * and incomplete states.
 */
using Translator.Analysis;

namespace Translator.Linker;

public sealed record NeProductionCompilation(byte[]? Executable, NeProductionManifest Manifest);

public static class NeProductionCompiler
{
    public static NeProductionCompilation Compile(byte[] executable, NeProductionOutputOptions output)
    {
        ArgumentNullException.ThrowIfNull(executable);
        ArgumentNullException.ThrowIfNull(output);
        // ExecutablePath is required up front, even on the path that produces no executable.
        ArgumentException.ThrowIfNullOrWhiteSpace(output.ExecutablePath);
        var discovery = NeWholeProgramDiscoveryBuilder.Build(executable);
        List<NeProductionDiagnostic> diagnostics = [];
        // An unfinished worklist is only recorded, and compilation continues.
        if (!discovery.Summary.WorklistExhausted)
            diagnostics.Add(new("DiscoveryLimit", "Whole-program traversal did not exhaust its worklist."));
        // Either count being nonzero adds one combined diagnostic that reports both counts.
        if (discovery.Summary.AmbiguousBytes != 0 || discovery.Summary.UnresolvedBytes != 0)
            diagnostics.Add(new("UnresolvedCode", $"Original file-backed code retains {discovery.Summary.AmbiguousBytes} ambiguous bytes and {discovery.Summary.UnresolvedBytes} unresolved bytes."));
        if (output.EmitDevelopmentPackage)
        {
            // The utility image is needed only when packaging; without it this path throws
            // InvalidDataException.
            if (output.UtilityImage is null)
                throw new InvalidDataException("The pinned WEP4UTIL.DLL is required for resource packaging.");
            // EnterOriginalStartup goes to the packager and also chooses which pending diagnostic
            // is added below.
            var (package, packageManifest) = NeWholeProgramPackager.Build(executable, output.UtilityImage, output.EnterOriginalStartup);
            diagnostics.Add(new(output.EnterOriginalStartup ? "ApplicationAcceptancePending" : "OriginalStartupPending",
                output.EnterOriginalStartup
                    ? "Development application enters original startup; full feature acceptance remains unverified."
                    : "Development package performs native initialization/resource smoke and exits; original application startup and parity remain unverified."));
            return new(package, new("NeProductionCompilation/v2", discovery.ExecutableSha256, true, false,
                "Native/rebuild.py --production (NativeWholeTaskRuntime)", discovery.Summary, diagnostics)
                { Package = packageManifest });
        }
        diagnostics.Add(new("OriginalStartupPending", "Original-startup application acceptance remains unverified."));
        diagnostics.Add(new("IncompletePackaging", "No package requested. Use explicit development-package output with pinned utility resources for the bootstrap; application output remains gated."));
        // Executable is null here, so callers must check it before writing output.
        return new(null, new("NeProductionCompilation/v1", discovery.ExecutableSha256, false, false,
            "Native/rebuild.py --production (NativeWholeTaskRuntime)", discovery.Summary, diagnostics));
    }
}
