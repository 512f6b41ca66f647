using Win16_Runtime;

namespace Translator.CodeGen;

/// <summary>Owns one complete executable translated Win16 procedure.</summary>
public sealed class ExecutableWin16Function : IDisposable
{
    private readonly NativeWin16Body body;
    /// <summary>Creates an executable procedure from generated machine code.</summary>
    /// <param name="artifact">A complete body from Win16BodyCodeGenerator; NativeWin16Body binds its helper
    /// relocations and adapts its entry (RCX = context, RDX = MachineState*) to the host ABI.</param>
    public ExecutableWin16Function(MachineCodeArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        if(artifact.Bytes.Length==0) throw new ArgumentException("Function body cannot be empty.",nameof(artifact));
        body=new NativeWin16Body(artifact);
        Size=artifact.Bytes.Length;
    }
    /// <summary>Gets the emitted native body size.</summary>
    public int Size{get;}
    /// <summary>Executes the procedure against a machine state and returns its cleanup bytes.</summary>
    public ushort Invoke(ref MachineState state,SegmentMemory memory,Win16CallDispatcher dispatcher)=>body.Invoke(ref state,memory,dispatcher);
    /// <summary>Registers this executable body as a Translator CALL target.</summary>
    public void Register(Win16CallDispatcher dispatcher,string name,Win16CodeAddress address,Translator.IR.CallDistance distance)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        // The body runs against the memory and dispatcher of each call.
        dispatcher.Register(name,address,distance,(ref MachineState state,SegmentMemory memory,Win16CallDispatcher calls,Win16CallContext _)=>Invoke(ref state,memory,calls));
    }
    /// <summary>Releases the native executable memory.</summary>
    public void Dispose()=>body.Dispose();
}
