/*
 * Runs an NE executable's startup under a managed control program and records where execution
 * stops. The MachineState struct is hex-encoded from its raw bytes before and after startup. The
 * expected outcome is an exception whose base exception carries an unimplemented-import identity.
 * The trace stores that identity, the lifecycle state and the calls made so far. Any other outcome
 * is an error.
 */
using System.Runtime.InteropServices;
using Translator.Binary;
using Win16_Runtime;

namespace Translator.Linker;

public sealed record NeStartupTrace(string Format, string ExecutableSha256, string NativeCodeSha256,
    string ExecutionMode, bool WindowsHost, NeBinaryAddress Startup, string InitialCpuHex, string StoppedCpuHex,
    ushort InitialStackPointer, ushort StoppedStackPointer, bool LifecycleInitialized, ushort PspSelector,
    IReadOnlyList<string> LifecycleCalls, string NextUnsupportedImport, bool OriginalStartupComplete, bool ApplicationAccepted);

public static class NeStartupTraceBuilder
{
    /// <summary>
    /// The hex comes from the struct's in-memory bytes, so its field layout decides the string.
    /// </summary>
    private static string Cpu(MachineState state) =>
        Convert.ToHexString(MemoryMarshal.AsBytes(new[] { state }.AsSpan()));

    public static NeStartupTrace Run(byte[] executable)
    {
        var ne = new NeExecutableReader().Read(executable);
        // This is a managed verification host: it executes the statically translated original
        // AMD64 basic blocks. It is not a packaged production executable.
        using var control = new NeWholeProgramControlProgram(executable, initializeKernelServices: true, lifecycleOptions: new(">"));
        // state is passed by ref, so the catch can still read where execution stopped.
        var state = control.InitialState;
        var initialCpu = Cpu(state);
        try
        {
            control.EnterStartup(ref state);
        }
        catch (Exception exception) when (exception.GetBaseException().Data["Win16.UnimplementedImportIdentity"] is string identity)
        {
            // The trace marks startup as incomplete and the application as not accepted.
            return new("NeStartupTrace.v1", ne.Sha256, control.Artifact.Report.NativeCodeSha256,
                "Managed verification host executing statically translated original AMD64 blocks; not a packaged production executable",
                OperatingSystem.IsWindows(), new(ne.NeHeader.InitialCs, ne.NeHeader.InitialIp), initialCpu, Cpu(state),
                control.InitialState.SP, state.SP, control.LifecycleServices.Initialized, control.LifecycleServices.PspSelector,
                control.LifecycleCalls.ToArray(), identity, false, false);
        }
        // A normal return from EnterStartup ends here; exceptions without the identity propagate
        // unchanged.
        throw new InvalidOperationException("Startup did not stop at a structured missing-import boundary; review execution before changing this checkpoint.");
    }
}
