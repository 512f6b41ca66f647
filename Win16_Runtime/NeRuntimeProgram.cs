/*
 * Builds a managed runtime around an NE executable. Load parses the bytes, fills in default limits
 * and creates segment memory (backed by a native allocator or managed). It then creates a call
 * dispatcher, global memory services and, on Windows only, GDI, window and user services, and
 * passes import resolution to the program loader. The resulting NeRuntimeProgram holds these
 * objects and exposes most of them through accessors that throw once it is disposed. The catch
 * block in Load and the Dispose method release the same components, so a new owned service must be
 * added to both.
 */
using Translator.Binary;

namespace Win16_Runtime;

/// <summary>Bounded options shared by runtime construction and future native loaders.</summary>
public sealed record NeRuntimeOptions(
    NeMemoryBackend MemoryBackend = NeMemoryBackend.Native,
    Win16NativeMemoryLimits? NativeLimits = null,
    Win16GlobalMemoryLimits? GlobalLimits = null);

/// <summary>Immutable parent/runtime contract emitted after an image is resolved.</summary>
public sealed record NeRuntimeInitialization(
    string ExecutableSha256,
    int MachineStateAbiVersion,
    int MachineStateAbiSize,
    NeStartupRegisters InitialRegisters,
    IReadOnlyList<NeSegmentMapping> Segments,
    IReadOnlyList<NeDiscoveredImport> Imports,
    NeLoadOptions ImageLimits,
    NeRuntimeOptions RuntimeLimits,
    Win16MemoryStatistics Storage)
{
    public string Ownership => "Runtime owns image segments, dynamic allocations and service adapters; native program owns generated code and procedure bindings; caller owns fixture overrides";
}

/// <summary>
/// Complete managed runtime for an NE image.
/// It owns image memory, selector-backed globals, and service bindings.
/// </summary>
public sealed class NeRuntimeProgram : IDisposable
{
    /// <summary>
    /// _image, _globals, _bindings and _dispatcher are always set; _gdi and _windows stay null off
    /// Windows, and _allocator is null when the managed backend is chosen.
    /// </summary>
    private readonly NeLoadedProgram _image;
    private readonly Win16GlobalMemoryServices _globals;
    private readonly NeProcedureBindings _bindings;
    private readonly Win16GdiServices? _gdi;
    private readonly Win16WindowHandles? _windows;
    private readonly Win16CallDispatcher _dispatcher;
    private readonly Win16NativeMemoryAllocator? _allocator;
    private readonly NeLoadOptions _loadOptions;
    private readonly NeRuntimeOptions _runtimeOptions;
    private bool _disposed;

    public NeLoadedProgram Image {
        get {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _image;
        }
    }

    public Win16CallDispatcher Dispatcher {
        get {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _dispatcher;
        }
    }

    public Win16GlobalMemoryServices GlobalMemory {
        get {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _globals;
        }
    }

    /// <summary>
    /// With no native allocator, this sums the sizes and the count of the image segments into a
    /// "Managed" statistics record whose last field is 0.
    /// </summary>
    public Win16MemoryStatistics StorageStatistics =>
        _allocator?.Statistics ??
        new Win16MemoryStatistics("Managed", _image.Memory.Segments.Sum(s => s.Size), _image.Memory.Segments.Count, 0);

    /// <summary>
    /// Replaces the loader's import list with the one from the binding table, so the report shows
    /// imports as this runtime's bindings resolved them.
    /// </summary>
    public NeLoadedImageReport Report =>
        _image.Report with { Imports = _bindings.Imports };

    public NeRuntimeInitialization Initialization {
        get {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A new record is built on every read, and Storage is sampled from StorageStatistics
            // at that moment, so two reads can differ after allocations.
            return new NeRuntimeInitialization(
                _image.Report.Sha256,
                MachineState.AbiVersion,
                MachineState.AbiSize,
                _image.Report.InitialRegisters,
                _image.Report.Segments,
                _bindings.Imports,
                _loadOptions,
                _runtimeOptions,
                StorageStatistics);
        }
    }

    private NeRuntimeProgram(NeLoadedProgram image, Win16GlobalMemoryServices globals,
        NeProcedureBindings bindings, Win16CallDispatcher dispatcher,
        Win16GdiServices? gdi, Win16WindowHandles? windows, Win16NativeMemoryAllocator? allocator,
        NeLoadOptions loadOptions, NeRuntimeOptions runtimeOptions)
    {
        _image = image; _globals = globals; _bindings = bindings; _dispatcher = dispatcher;
        _gdi = gdi; _windows = windows; _allocator = allocator;
        _loadOptions = loadOptions; _runtimeOptions = runtimeOptions;
    }

    /// <summary>Loads an NE with dispatcher-owned selectors and services.</summary>
    public static NeRuntimeProgram Load(ReadOnlySpan<byte> bytes, NeLoadOptions? options = null,
        NeRuntimeOptions? runtimeOptions = null,
        IReadOnlyDictionary<string, Win16CodeAddress>? nativeImportBindings = null)
    {
        // The span is copied to an array because it cannot be kept, and both the reader and the
        // loader need the same bytes.
        byte[] imageBytes = bytes.ToArray();
        NeExecutable executable = new NeExecutableReader().Read(imageBytes);
        options ??= new NeLoadOptions();
        runtimeOptions ??= new NeRuntimeOptions();
        // Rejects an integer cast to the enum that matches no member, which would otherwise fall
        // through to the managed path below.
        if (!Enum.IsDefined(runtimeOptions.MemoryBackend))
            throw new ArgumentException("Unknown memory backend.");
        // Defaults go into a copy so that Initialization reports the limits actually used; 64L <<
        // 20 is 67,108,864 bytes.
        runtimeOptions = runtimeOptions with {
            NativeLimits = runtimeOptions.NativeLimits ?? new Win16NativeMemoryLimits(64L << 20, 32768),
            GlobalLimits = runtimeOptions.GlobalLimits ?? new Win16GlobalMemoryLimits(4096, 64L << 20)
        };
        Win16NativeMemoryAllocator? allocator = runtimeOptions.MemoryBackend == NeMemoryBackend.Native
            ? new Win16NativeMemoryAllocator(runtimeOptions.NativeLimits)
            : null;
        var memory = new SegmentMemory(allocator);
        var dispatcher = new Win16CallDispatcher();
        Win16GlobalMemoryServices? globals = null;
        NeProcedureBindings? bindings = null;
        Win16GdiServices? gdi = null;
        Win16WindowHandles? windows = null;
        // Each service is assigned inside the try, so if a later step throws, the catch disposes
        // the ones already created and skips the rest through their null checks.
        try {
            globals = new Win16GlobalMemoryServices(memory, dispatcher, 0xF000, runtimeOptions.GlobalLimits);
            if (OperatingSystem.IsWindows()) {
                gdi = new Win16GdiServices(dispatcher);
                windows = new Win16WindowHandles();
                // The reference is discarded, so only what its constructor does with the
                // dispatcher and the window table remains.
                _ = new Win16UserServices(dispatcher, windows);
            }
            bindings = new NeProcedureBindings(executable, dispatcher);
            // An import found by Identity in nativeImportBindings takes that target ahead of the
            // binding table. Otherwise bindings.Resolve supplies the target, while constant
            // imports always go to ResolveConstant.
            var image = new NeProgramLoader().Load(imageBytes, options,
            import => nativeImportBindings != null &&
                      nativeImportBindings.TryGetValue(import.Identity, out Win16CodeAddress nativeTarget)
                ? nativeTarget
                : bindings.Resolve(import), memory, import => bindings.ResolveConstant(import));
            return new NeRuntimeProgram(image, globals, bindings, dispatcher, gdi, windows, allocator,
                options, runtimeOptions);
        } catch {
            // The allocator is released last, after the services that may hold memory from it, in
            // the same order Dispose uses.
            bindings?.Dispose();
            globals?.Dispose();
            gdi?.Dispose();
            windows?.Dispose();
            allocator?.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Later calls return at once, so each component is disposed at most once.
        if (_disposed)
            return;
        _disposed = true;
        _bindings.Dispose();
        _globals.Dispose();
        _gdi?.Dispose();
        _windows?.Dispose();
        // The image is disposed before the allocator that its SegmentMemory was built on.
        _image.Dispose();
        _allocator?.Dispose();
    }
}

/// <summary>Bounds for loading attacker-controlled NE bytes before execution.</summary>
public sealed record NeLoadOptions(
    ushort FirstSelector = 0x1000,
    int SelectorStride = 8,
    long MaximumBytes = 16L << 20,
    bool AllowIncompleteRelocations = false);
