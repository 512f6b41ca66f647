namespace Translator.Analysis;

/// <summary>
/// One dynamically inspected runtime service.  Depending on the native
/// artifact, this is a dispatcher-reachable export, an internal procedure whose
/// stack cleanup must be honoured via a stub, or an explicitly stubbed internal
/// thunk.  It is never a claim that one seed reached this service.
/// </summary>
public sealed record NeDynamicServiceAudit(
    string Identity,
    ushort Ordinal,
    string NativeProcedure,
    ushort CleanupBytes,
    string NativeExport,
    bool NativeExportPresent,
    string ImplementationStatus,
    string Evidence,
    string RemainingWork);

/// <summary>
/// Declared peer-module service use, pinned by dependent ordinal and imported
/// module identity.  It remains unsupported even though the table can be
/// decoded; discovering a dependency is not a substitute for its ABI.
/// </summary>
public sealed record NeServiceDependency(
    string Module,
    string SourceIdentity,
    string Policy,
    string RemainingWork);
