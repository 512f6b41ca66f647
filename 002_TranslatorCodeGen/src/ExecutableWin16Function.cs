using System.Runtime.InteropServices;
using Win16_Runtime;

namespace Translator.CodeGen;

/// <summary>Owns one complete executable translated Win16 procedure.</summary>
public sealed class ExecutableWin16Function : IDisposable
{
    private readonly nint code;
    private readonly NativeEntry entry;
    private bool disposed;
    /// <summary>Creates an executable procedure from generated machine code.</summary>
    /// <param name="artifact">A complete function body using entry and ret instructions.</param>
    public ExecutableWin16Function(MachineCodeArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        if(artifact.Architecture != "AMD64") throw new ArgumentException("Win16 function entry points must use AMD64 code.",nameof(artifact));
        // Relocated fields are only placeholders until their helper addresses are patched in, so
        // an artifact that still lists relocations cannot run as is.
        if(artifact.Relocations?.Count>0) throw new ArgumentException("Resolve helper relocations with NativeWin16Body before executing this artifact.",nameof(artifact));
        if(artifact.Bytes.Length==0) throw new ArgumentException("Function body cannot be empty.",nameof(artifact));
        // NativeEntry is called with the host's own calling convention, so Windows-ABI code runs
        // only on a Windows host and System V code only elsewhere.
        if(OperatingSystem.IsWindows()!=(artifact.Abi==X64Abi.Windows)) throw new PlatformNotSupportedException("Function ABI must match the host process ABI.");
        var memory=ExecutableMemory.Allocate(artifact.Bytes);
        try{
            // code is assigned only after the delegate exists; if creation throws, the catch frees
            // the region so it is not leaked.
            entry=Marshal.GetDelegateForFunctionPointer<NativeEntry>(memory);
            code=memory;
        }catch{ExecutableMemory.Free(memory,artifact.Bytes.Length);throw;}
        Size=artifact.Bytes.Length;
    }
    /// <summary>Gets the emitted native body size.</summary>
    public int Size{get;}
    /// <summary>Executes the procedure against a machine state.</summary>
    public ushort Invoke(ref MachineState state){ObjectDisposedException.ThrowIf(disposed,this);entry(ref state,out var result);return result;}
    /// <summary>Registers this executable body as a Translator CALL target.</summary>
    public void Register(Win16CallDispatcher dispatcher,string name,Win16CodeAddress address,Translator.IR.CallDistance distance)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        // The segment memory, dispatcher and call context are ignored; the body reads and writes
        // only the machine state.
        dispatcher.Register(name,address,distance,(ref MachineState state,SegmentMemory _,Win16CallDispatcher _2,Win16CallContext _3)=>Invoke(ref state));
    }
    /// <summary>Releases the native executable memory.</summary>
    public void Dispose(){if(disposed)return;ExecutableMemory.Free(code,Size);disposed=true;GC.SuppressFinalize(this);}
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeEntry(ref MachineState state,out ushort cleanupBytes);
}
