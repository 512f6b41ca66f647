/*
 * Lowers the GrowArray IR function to AMD64 code and exposes it as a delegate that runs the body
 * against caller-supplied machine state and segment memory. Generate compiles and loads the code
 * once, and every delegate call reuses that same body. Each call passes the context's dispatcher
 * so the body can reach 16-bit services. GenerateArtifact yields the unloaded,
 * position-independent bytes and accepts only the Windows ABI.
 */
using System;
using System.Runtime.InteropServices;
using Translator.IR;
using Win16_Runtime;

namespace Translator.CodeGen;

/// <summary>GrowArray's 16-bit service dependency.</summary>
public sealed class GrowArrayContext
{
    /// <summary>
    /// Rejects a null dispatcher at construction, so the delegate never runs without one.
    /// </summary>
    public GrowArrayContext(Win16CallDispatcher dispatcher)
        => Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

    public Win16CallDispatcher Dispatcher { get; }
}

/// <summary>
/// Generates a native body for GrowArray.
/// </summary>
public static class GrowArrayCodeGenerator
{
    public const string ReadWordHelperSymbol = "__win16_read_word";
    public const string WriteWordHelperSymbol = "__win16_write_word";
    public const string CallServiceHelperSymbol = "__win16_call_service";

    public static NativeGrowArray Generate(IrFunction function)
    {
        ArgumentNullException.ThrowIfNull(function);
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException(
                "GrowArray native lowering currently targets AMD64 hosts.");
        if (!function.Name.Equals("GrowArray", StringComparison.Ordinal))
            throw new ArgumentException("Expected GrowArray.", nameof(function));

        var artifact = GenerateArtifact(function, X64Abi.Windows);
        NativeWin16Body body = new(artifact);

        // State is passed by ref, so register and stack changes made by the body stay visible to
        // the caller after it returns.
        ushort InvokeCore(
            GrowArrayContext context,
            ref MachineState state,
            SegmentMemory memory)
            => body.Invoke(ref state, memory, context.Dispatcher);

        return InvokeCore;
    }

    /// <summary>Generates a position-independent AMD64 GrowArray artifact.</summary>
    public static MachineCodeArtifact GenerateArtifact(
        IrFunction function,
        X64Abi abi)
    {
        ArgumentNullException.ThrowIfNull(function);
        if (!function.Name.Equals("GrowArray", StringComparison.Ordinal))
            throw new ArgumentException("Expected GrowArray.", nameof(function));
        if (abi != X64Abi.Windows)
            throw new NotSupportedException(
                "Relocatable GrowArray artifacts currently use the Windows AMD64 ABI.");
        return new Win16BodyCodeGenerator().Generate(function, abi);
    }
}
