/*
 * Loads an NE image into a Win16 runtime, compiles its procedures into one native code allocation,
 * and registers each compiled procedure with the runtime's dispatcher at its resolved image
 * address. Create builds both parts and disposes them again if compilation or registration throws.
 * CreateState and Invoke then run the root procedure against the loaded image memory. Dispose
 * releases the native code and then the runtime, after which Runtime, Initialization, CreateState
 * and Invoke throw ObjectDisposedException. The records at the end carry production output
 * options, diagnostics and a manifest.
 */
using Translator.Analysis;
using Translator.CodeGen;
using Translator.IR;
using Translator.Binary;
using Win16_Runtime;

namespace Translator.Linker;

public sealed record NeInitializedProcedure(NeBinaryAddress Address, string Name, string NativeSymbol,
    Win16CodeAddress RuntimeAddress, CallDistance Distance);

public sealed record NeNativeInitialization(NeRuntimeInitialization Runtime, IReadOnlyList<NeInitializedProcedure> Procedures,
    int NativeCodeBytes, string CodeOwnership);

/// <summary>
/// Live Win16 program rendering. The loaded NE image is the machine memory;
/// one owned native code allocation holds every compiled procedure.
/// </summary>
public sealed class NeNativeProgram : IDisposable
{
    private readonly NeRuntimeProgram _runtime;
    private readonly NativeWin16Body _native;
    private bool _disposed;

    public NeNativeArtifact Artifact { get; }

    /// <summary>
    /// Builds a new snapshot on every read, resolving each function's segment and offset through
    /// Runtime, so reading it after disposal throws.
    /// </summary>
    public NeNativeInitialization Initialization => new(Runtime.Initialization,
        Artifact.Functions.Select(f => new NeInitializedProcedure(f.Address, f.Name, f.NativeSymbol,
            Runtime.Image.Resolve(f.Address.SegmentIndex, f.Address.Offset), f.Distance)).ToArray(),
        Artifact.LinkedCode.Bytes.Length, "One owned native code allocation; procedure bindings are valid only for this program lifetime");

    public NeRuntimeProgram Runtime
    {
        get { ObjectDisposedException.ThrowIf(_disposed, this); return _runtime; }
    }

    private NeNativeProgram(NeRuntimeProgram runtime, NativeWin16Body native, NeNativeArtifact artifact)
    {
        _runtime = runtime;
        _native = native;
        Artifact = artifact;
    }

    public static NeNativeProgram Create(ReadOnlySpan<byte> bytes, string root,
        NeVerifiedSymbols? symbols = null, IrModule? reconstruction = null,
        IReadOnlyDictionary<string, int>? comparisonBindings = null,
        NeRuntimeOptions? runtimeOptions = null,
        bool resolveIndirectTransfers = false)
    {
        // Loaded before the try block, so if Load itself throws there is nothing to release yet.
        var runtime = NeRuntimeProgram.Load(bytes, new NeLoadOptions(4096, 8, 16777216L, true),
            runtimeOptions);
        // Declared outside the try block so the catch can release it when registration fails after
        // construction.
        NativeWin16Body? native = null;
        try
        {
            var artifact = NeNativeTranslation.Compile(bytes, root, runtime.Image,
                symbols, reconstruction, comparisonBindings, resolveIndirectTransfers: resolveIndirectTransfers);
            native = new NativeWin16Body(artifact.LinkedCode, artifact.EntryPoints);
            foreach (var f in artifact.Functions)
                native.Register(runtime.Dispatcher, runtime.Image.Memory, f.Name,
                    runtime.Image.Resolve(f.Address.SegmentIndex, f.Address.Offset), f.Distance, f.NativeSymbol);
            return new NeNativeProgram(runtime, native, artifact);
        }
        catch
        {
            // Releases the native code only if it was constructed, then always releases the
            // runtime, and rethrows the original exception.
            native?.Dispose(); runtime.Dispose(); throw;
        }
    }

    public Win16_Runtime.MachineState CreateState()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var state = _runtime.Image.InitialState;
        // Single throws unless exactly one compiled function sits at the graph root. A near root
        // is entered with CS set to its own segment's selector.
        if (Artifact.Functions.Single(f => f.Address == Artifact.Graph.Root).Distance == CallDistance.Near)
            state.CS = _runtime.Image.SelectorFor(Artifact.Graph.Root.SegmentIndex);
        return state;
    }

    public void Invoke(ref Win16_Runtime.MachineState state, IReadOnlyList<ushort> argumentWords)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Pushes the words from last to first, so argumentWords[0] ends up nearest the top. For
        // [a, b], b is pushed, then a.
        for (int i = argumentWords.Count - 1; i >= 0; i--) Win16Stack.Push(ref state, _runtime.Image.Memory, argumentWords[i]);
        var root = Artifact.Functions.Single(f => f.Address == Artifact.Graph.Root);
        _runtime.Dispatcher.Call(ref state, _runtime.Image.Memory, root.Name, root.Distance);
    }

    public void Dispose()
    {
        // Further calls return at once; the flag is set before anything is released.
        if (_disposed) return; _disposed = true;
        // Releases in the reverse order of creation in Create: the native code first, then the
        // runtime.
        _native.Dispose(); _runtime.Dispose();
    }
}

public sealed record NeProductionOutputOptions(string ExecutablePath, byte[]? UtilityImage = null,
    bool EmitDevelopmentPackage = false, bool EnterOriginalStartup = false);

public sealed record NeProductionDiagnostic(string Code, string Message);

public sealed record NeProductionManifest(string Format, string SourceSha256, bool ExecutableEmitted,
    bool ApplicationAccepted, string PayloadBuild, NeWholeProgramSummary Discovery,
    IReadOnlyList<NeProductionDiagnostic> Diagnostics)
{
    public NePackageManifest? Package { get; init; }
}
