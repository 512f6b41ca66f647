/*
 * Compiles an NE executable's bytes into a whole-program artifact, loads it, and runs it under a
 * program-control engine whose import addresses are bound to emulated Win16 task services. The
 * constructor validates options and compiles the program, and it refuses to run unless every
 * static transfer was resolved. It then loads the image with imports mapped to runtime addresses
 * and builds the services in dependency order, registering each service's implemented imports as
 * it goes. Calls through installed imports are logged in order, and lifecycle calls are logged a
 * second time. EnterStartup and Invoke drive execution, and Dispose releases application services
 * first and the loaded image last.
 */
using System.Collections.Immutable;
using System.Linq;
using Translator.Analysis;
using Translator.Binary;
using Translator.CodeGen;
using Translator.IR;
using Translator.Transform;
using Win16_Runtime;

namespace Translator.Linker;

/// <summary>
/// Passing these requires kernel services, a non-blank ModulePath and a UtilityImage that passes
/// VerifyWepImage; on non-Windows hosts it also requires explicit GUI and multimedia backends.
/// </summary>
public sealed record NeWholeTaskServiceOptions(
    byte[] UtilityImage,
    string ModulePath,
    IWin16MultimediaBackend? MultimediaBackend = null,
    string? WindowsDirectory = null);

/// <summary>
/// Owns the loaded image, the native body, the control engine and every service it creates, and
/// disposes all of them together.
/// </summary>
public sealed class NeWholeProgramControlProgram : IDisposable
{
    /// <summary>
    /// Common shape of each service's Invoke: it receives the import identity and the live machine
    /// state, and its ushort result is returned to the control engine.
    /// </summary>
    private delegate ushort ServiceAdapter(string identity, ref MachineState state);
    private readonly NeLoadedProgram _image;
    private readonly NativeWin16Body _native;
    private readonly Win16ProgramControl _control;
    /// <summary>
    /// Set only as the last step of Dispose, so a throwing Dispose leaves it false.
    /// </summary>
    private bool _disposed;

    public NeWholeProgramControlArtifact Artifact { get; }
    public SegmentMemory Memory => _image.Memory;
    public MachineState InitialState => _image.InitialState;
    public Win16CallDispatcher Dispatcher { get; }
    public Win16ProgramControl Control => _control;
    public Win16TaskMemory TaskMemory { get; }
    public Win16TaskKernelServices? KernelServices { get; }
    public Win16TaskResources? ResourceServices { get; }
    public Win16TaskFiles? FileServices { get; }
    public Win16TaskProfiles? ProfileServices { get; }
    public Win16TaskSystem? SystemServices { get; }
    public Win16TaskInstances? InstanceServices { get; }
    public Win16TaskGui? GuiServices { get; }
    public Win16TaskLifecycle? LifecycleServices { get; }
    public Win16TaskGraphics? GraphicsServices { get; }
    public Win16TaskUserStructures? StructureServices { get; }
    public Win16TaskGuiResources? GuiResources { get; }
    public Win16TaskWindowHost? WindowServices { get; }
    public Win16TaskModules? ModuleServices { get; }
    public Win16TaskWep? UtilityServices { get; }
    /// <summary>
    /// Non-null only when this instance created the Windows multimedia backend itself; a
    /// caller-supplied backend is never disposed here.
    /// </summary>
    private readonly WindowsTaskMultimediaBackend? _ownedMultimediaBackend;
    /// <summary>
    /// Appended on every call through an import installed by InstallImports, in call order,
    /// duplicates included.
    /// </summary>
    private readonly List<string> _serviceCalls = [];
    private readonly HashSet<string> _installedImports = new(StringComparer.Ordinal);
    private readonly List<string> _lifecycleCalls = [];
    public IReadOnlyList<string> ServiceCalls => _serviceCalls.AsReadOnly();
    /// <summary>
    /// Builds a new ordinally sorted array on each read.
    /// </summary>
    public IReadOnlyList<string> InstalledImports => _installedImports.Order(StringComparer.Ordinal).ToArray();
    public IReadOnlyList<string> LifecycleCalls => _lifecycleCalls.AsReadOnly();
    /// <summary>
    /// Set only when no guiBackend was passed and the host is Windows; this class owns and disposes
    /// it.
    /// </summary>
    private readonly WindowsTaskGuiBackend? _windowsGuiBackend;

    public NeWholeProgramControlProgram(byte[] bytes, NeVerifiedSymbols? symbols = null, long maximumTransfers = 1000000,
        bool initializeKernelServices = false, string? workingDirectory = null, IWin16GuiBackend? guiBackend = null,
        NeTaskLifecycleOptions? lifecycleOptions = null, NeWholeTaskServiceOptions? taskServicesOptions = null)
    {
        // All option checks run before any compilation, so invalid combinations fail without
        // allocating resources.
        if (taskServicesOptions is not null)
        {
            if (!initializeKernelServices) throw new ArgumentException("Whole-task services require kernel services.");
            ArgumentNullException.ThrowIfNull(taskServicesOptions.UtilityImage);
            Win16ExportContracts.VerifyWepImage(taskServicesOptions.UtilityImage);
            ArgumentException.ThrowIfNullOrWhiteSpace(taskServicesOptions.ModulePath);
            if (guiBackend is null && !OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Whole-task GUI services need Windows or an explicit recording backend.");
            if (taskServicesOptions.MultimediaBackend is null && !OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Whole-task multimedia needs Windows or an explicit recording backend.");
            // The ??= keeps a caller's working directory and otherwise uses the module's folder.
            workingDirectory ??= Path.GetDirectoryName(Path.GetFullPath(taskServicesOptions.ModulePath));
            // Whole-task mode always creates lifecycle services, falling back to default options
            // built from an empty string.
            lifecycleOptions ??= new NeTaskLifecycleOptions("");
        }
        if (lifecycleOptions is not null && !initializeKernelServices) throw new ArgumentException("Task lifecycle requires kernel services.", nameof(lifecycleOptions));
        Artifact = NeWholeProgramControlCompiler.Compile(bytes, symbols);
        if (!Artifact.Report.Summary.AllStaticTargetsResolved) throw new InvalidDataException("Unproven static transfers prevent execution.");
        // ToDictionary throws if two report imports share an identity.
        var imports = Artifact.Report.Imports.ToDictionary(i => i.Import.Identity, i => i.RuntimeAddress, StringComparer.Ordinal);
        // The constant resolver uses Single, so an identity that matches no import, or more than
        // one, throws during loading.
        _image = new NeProgramLoader().Load(bytes, importResolver: i => imports[i.Identity], constantResolver: i => Artifact.Report.Imports.Single(p => p.Import.Identity == i.Identity).ConstantValue);
        // Held in a local so the catch block can dispose it even though _native is readonly.
        NativeWin16Body? native = null;
        try
        {
            native = new(Artifact.Code, Artifact.NativeEntries);
            _native = native;
            Dispatcher = new();
            // Each compiled entry becomes a code binding that runs its native symbol. Each
            // non-constant import becomes an import binding with no handler until InstallImports
            // or RegisterImport supplies one. Constants are left out because the loader's constant
            // resolver already substitutes their values.
            var bindings = Artifact.Report.Entries.Select(e => new Win16ProgramBinding(e.RuntimeAddress, Win16ProgramAddressKind.Code, e.Original.Identity,
                (ref s) => _native.Invoke(ref s, _image.Memory, Dispatcher, e.NativeSymbol))).Concat(Artifact.Report.Imports.Where(i => i.Kind != "Constant")
                .Select(i => new Win16ProgramBinding(i.RuntimeAddress, Win16ProgramAddressKind.Import, i.Import.Identity)));
            _control = new(bindings, _image.Memory, Dispatcher, 65536, maximumTransfers, 8);
            TaskMemory = new(_image, Dispatcher);
            if (initializeKernelServices)
            {
                // GUI services come first so that the whole-task block can reuse their handle
                // table.
                if (guiBackend is not null || OperatingSystem.IsWindows())
                {
                    // The chained assignment records the created backend in _windowsGuiBackend for
                    // disposal while also using it here.
                    guiBackend ??= _windowsGuiBackend = new WindowsTaskGuiBackend();
                    GuiServices = new Win16TaskGui(_image.Memory, guiBackend);
                    InstallImports(Win16TaskGui.Implemented, GuiServices.Invoke);
                }
                KernelServices = new Win16TaskKernelServices(TaskMemory, _image.Memory, _image.InitialState.DS);
                InstanceServices = new Win16TaskInstances(_control, _image.Memory);
                InstallImports(Win16TaskInstances.Implemented, InstanceServices.Invoke);
                ResourceServices = new Win16TaskResources(bytes, _image.Memory, TaskMemory.Global, _image.InitialState.DS);
        FileServices = new Win16TaskFiles(_image.Memory, workingDirectory ?? Directory.GetCurrentDirectory());
        ProfileServices = new Win16TaskProfiles(_image.Memory, workingDirectory ?? Directory.GetCurrentDirectory());
        // The module name is the resident-name entry with ordinal 0, or "MODULE" if none exists;
        // it only feeds the default path, e.g. "<root>/APP.EXE" when the name is APP.
        var module = new NeExecutableReader().Read(bytes).ResidentNames.FirstOrDefault(n => n.Ordinal == 0)?.Name;
        var moduleText = module ?? "MODULE";
        var workingRoot = workingDirectory ?? Directory.GetCurrentDirectory();
        // Without an explicit Windows directory, non-Windows hosts use the working root instead.
        SystemServices = new Win16TaskSystem(_image.Memory, _image.InitialState.DS,
            taskServicesOptions?.ModulePath ?? Path.Combine(workingRoot, moduleText + ".EXE"), taskServicesOptions?.WindowsDirectory ?? (OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.Windows) : workingRoot));
        InstallImports(Win16TaskSystem.Implemented, SystemServices.Invoke);
        InstallImports(Win16TaskProfiles.Implemented, ProfileServices.Invoke);
        InstallImports(Win16TaskFiles.Implemented, FileServices.Invoke);
        InstallImports(Win16TaskResources.Implemented, ResourceServices.Invoke);
        InstallImports(Win16TaskKernelServices.Implemented, KernelServices.Invoke);
        if (lifecycleOptions is not null)
        {
            LifecycleServices = new Win16TaskLifecycle(_image, _control, Dispatcher, KernelServices, lifecycleOptions.WaitEvent, lifecycleOptions.CommandLine, lifecycleOptions.ShowCommand);
            // This wrapper adds lifecycle identities to _lifecycleCalls before forwarding;
            // InstallImports still records them in _serviceCalls as well.
            InstallImports(Win16TaskLifecycle.Implemented, (id, ref s) => { _lifecycleCalls.Add(id); return LifecycleServices.Invoke(id, ref s); });
        }
        if (taskServicesOptions is not null)
        {
            // GuiServices is non-null here because whole-task options were only accepted with an
            // explicit backend or on Windows, and both conditions run the GUI branch.
            var handles = GuiServices!.Handles;
            GraphicsServices = new Win16TaskGraphics(_image.Memory, guiBackend!, handles);
            StructureServices = new Win16TaskUserStructures(_image.Memory, guiBackend!, handles, _image.InitialState.DS);
            GuiResources = new Win16TaskGuiResources(bytes, _image.Memory, guiBackend!, handles, _image.InitialState.DS);
            WindowServices = new Win16TaskWindowHost(_image.Memory, TaskMemory, _control, guiBackend!, handles, GuiResources, _image.InitialState);
            var multimediaBackend = taskServicesOptions.MultimediaBackend ?? (_ownedMultimediaBackend = new WindowsTaskMultimediaBackend());
            ModuleServices = new Win16TaskModules(_image.Memory, _control, multimediaBackend, handles, workingRoot);
            // ToArray gives the utility service its own copy of the caller's image bytes.
            UtilityServices = new Win16TaskWep(taskServicesOptions.UtilityImage.ToArray(), bytes, _image.Memory, guiBackend!, handles, _image.InitialState.DS, Path.GetFullPath(taskServicesOptions.ModulePath));
            // LifecycleServices is non-null because the whole-task path always supplies lifecycle
            // options.
            WindowServices.IsTerminated = () => LifecycleServices.Terminated;
            WindowServices.MultimediaDeviceToGuest = ModuleServices.GuestDevice;
            InstallImports(Win16TaskGraphics.Implemented, GraphicsServices.Invoke);
            InstallImports(Win16TaskUserStructures.Implemented, StructureServices.Invoke);
            InstallImports(Win16TaskGuiResources.Implemented, GuiResources.Invoke);
            InstallImports(Win16TaskWindowHost.Implemented, WindowServices.Invoke);
            InstallImports(Win16TaskModules.Implemented, ModuleServices.Invoke);
            InstallImports(Win16TaskWep.Implemented, UtilityServices.Invoke);
        }
        }
        }
        catch
        {
            // Mirrors Dispose but uses null checks throughout, because construction may have
            // failed before some services existed; _image is loaded before the try and is always
            // present.
            DisposeApplicationServices();
            LifecycleServices?.Dispose();
            GuiServices?.Dispose(); _windowsGuiBackend?.Dispose();
            InstanceServices?.Dispose(); SystemServices?.Dispose(); ProfileServices?.Dispose(); FileServices?.Dispose(); ResourceServices?.Dispose();
            KernelServices?.Dispose(); TaskMemory?.Dispose(); _control?.Dispose(); native?.Dispose(); _image.Dispose(); throw;
        }
    }

    /// <summary>
    /// Identities in the set that the program never imports are ignored. Each matching import's
    /// handler logs the identity and then forwards both the identity and the state to the adapter.
    /// </summary>
    private void InstallImports(ISet<string> identities, ServiceAdapter adapter)
    {
        foreach (var import in Artifact.Report.Imports.Where(i => identities.Contains(i.Import.Identity)))
        {
            _control.RegisterImport(import.RuntimeAddress, (ref s, _) => { _serviceCalls.Add(import.Import.Identity); return adapter(import.Import.Identity, ref s); });
            _installedImports.Add(import.Import.Identity);
        }
    }

    /// <summary>
    /// Shared by Dispose and the constructor's failure path; these services depend on the GUI and
    /// core services, so they are released before them.
    /// </summary>
    private void DisposeApplicationServices()
    {
        WindowServices?.Dispose(); ModuleServices?.Dispose(); _ownedMultimediaBackend?.Dispose(); UtilityServices?.Dispose();
        GuiResources?.Dispose(); StructureServices?.Dispose(); GraphicsServices?.Dispose();
    }

    /// <summary>
    /// Lets callers replace or add a handler by original identity. SingleOrDefault throws if the
    /// identity appears more than once, and an identity that appears nowhere raises
    /// InvalidOperationException.
    /// </summary>
    public void RegisterImport(string originalIdentity, Win16ProgramImport adapter)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var import = Artifact.Report.Imports.SingleOrDefault(i => i.Import.Identity == originalIdentity)
            ?? throw new InvalidOperationException("Import identity does not belong to this source-pinned program.");
        _control.RegisterImport(import.RuntimeAddress, adapter);
    }

    /// <summary>
    /// Startup must begin from exactly the loader's register state, and control then enters at that
    /// CS:IP.
    /// </summary>
    public void EnterStartup(ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (state.CS != InitialState.CS || state.IP != InitialState.IP || state.SS != InitialState.SS || state.SP != InitialState.SP) throw new ArgumentException("Startup requires the loader's original CS:IP and SS:SP.", nameof(state));
        _control.Enter(ref state, new(state.CS, state.IP));
    }

    /// <summary>
    /// The entry's segment index is translated to its loaded selector, e.g. index 1 with offset
    /// 0x10 becomes Selectors[1]:0x10, before the control engine makes the call.
    /// </summary>
    public void Invoke(ref MachineState state, NeBinaryAddress entry, CallDistance distance = CallDistance.Far, ReadOnlySpan<ushort> arguments = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _control.Invoke(ref state, new(Artifact.Selectors[entry.SegmentIndex], entry.Offset), distance, arguments);
    }

    /// <summary>
    /// Repeated calls do nothing once disposal has finished.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        DisposeApplicationServices(); LifecycleServices?.Dispose(); GuiServices?.Dispose(); _windowsGuiBackend?.Dispose(); InstanceServices?.Dispose(); SystemServices?.Dispose(); ProfileServices?.Dispose(); FileServices?.Dispose(); ResourceServices?.Dispose();
        KernelServices?.Dispose(); TaskMemory.Dispose(); _control.Dispose(); _native.Dispose(); _image.Dispose(); _disposed = true;
    }
}
