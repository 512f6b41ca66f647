/*
 * Turns one IR CALL into a native thunk that executable Win16 code can call to reach
 * Win16CallDispatcher. Generate checks the instruction, then the thunk keeps a Route object alive
 * through a GCHandle and gets a native pointer for its managed Dispatch delegate. It emits a small
 * stub that embeds both values and copies the stub into executable memory. Invoke runs the stub
 * under a lock. Dispatch then copies the MachineState, calls the dispatcher, writes the state back
 * and keeps any exception in the route for Invoke to rethrow.
 */
using System.Runtime.InteropServices;
using Translator.IR;
using Win16_Runtime;

namespace Translator.CodeGen;

/// <summary>Builds native thunks for translated NEAR and FAR CALL operations.</summary>
public static class Win16CallThunkGenerator
{
    /// <summary>Generates a native thunk for one translated Win16 CALL instruction.</summary>
    public static Win16CallThunk Generate(IrInstruction call,Win16CallDispatcher dispatcher,SegmentMemory memory,X64Abi abi)
    {
        ArgumentNullException.ThrowIfNull(call);
        // The operation name is matched case-insensitively, so "call" is also accepted.
        if(!call.Operation.Equals("CALL",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Expected CALL, received '"+call.Operation+"'.",nameof(call));
        if(call.Operands.Count!=1||call.Operands[0].Kind!="Symbol")throw new NotSupportedException("Win16 internal CALL lowering currently requires one named function target operand.");
        if(call.CallDistance is not (CallDistance.Near or CallDistance.Far))throw new InvalidOperationException("CALL instruction has no resolved near/far distance.");
        return new(dispatcher,memory,call.Operands[0].Text,call.CallDistance,abi);
    }
}

/// <summary>Owns one native bridge from executable Win16 code into <see cref="Win16CallDispatcher"/>.</summary>
public sealed class Win16CallThunk : IDisposable
{
    private readonly object sync=new();
    private readonly Route route;
    private readonly GCHandle routeHandle;
    private readonly NativeCallBridge bridge;
    private readonly NativeEntry entry;
    private readonly nint code;
    private bool disposed;

    /// <summary>Initializes a typed CALL dispatcher thunk.</summary>
    public Win16CallThunk(Win16CallDispatcher dispatcher,SegmentMemory memory,string functionName,CallDistance distance,X64Abi abi)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);ArgumentNullException.ThrowIfNull(memory);
        ArgumentException.ThrowIfNullOrWhiteSpace(functionName);
        // The stub and the delegate pointer follow the host calling convention, so an abi argument
        // for the other platform is refused.
        if(OperatingSystem.IsWindows()!=(abi==X64Abi.Windows))throw new PlatformNotSupportedException("Call thunk ABI must match the host process ABI.");
        route=new Route{Dispatcher=dispatcher,Memory=memory,FunctionName=functionName,Distance=distance};
        // A normal handle keeps the route from being collected and gives a stable value that can
        // be baked into the stub.
        routeHandle=GCHandle.Alloc(route);
        try{
            // Holding the delegate in a field keeps it alive, so the native pointer taken from it
            // stays valid while the stub exists.
            bridge=Dispatch;
            var bridgePtr=Marshal.GetFunctionPointerForDelegate(bridge);
            Artifact=new MachineCodeArtifact(Emit(abi,bridgePtr,GCHandle.ToIntPtr(routeHandle)),"AMD64",abi,"void Win16CallThunk(MachineState*)",null);
            var codeAddress=ExecutableMemory.Allocate(Artifact.Bytes);
            // If creating the entry delegate fails, the new region is freed here and the route
            // handle is freed by the outer catch.
            try{entry=Marshal.GetDelegateForFunctionPointer<NativeEntry>(codeAddress);code=codeAddress;}catch{ExecutableMemory.Free(codeAddress,Artifact.Bytes.Length);throw;}
        }catch{if(routeHandle.IsAllocated)routeHandle.Free();throw;}
    }
    /// <summary>Gets the generated entry bytes.</summary>
    public MachineCodeArtifact Artifact{get;}
    /// <summary>Invokes the translated Win16-to-host call edge.</summary>
    public void Invoke(ref MachineState state){lock(sync){ObjectDisposedException.ThrowIf(disposed,this);route.Error=null;entry(ref state);if(route.Error is not null)throw new InvalidOperationException("Win16 call to '"+route.FunctionName+"' failed.",route.Error);}}
    /// <summary>
    /// stateAddress is the pointer that entry received. routeAddress is the handle value embedded
    /// in the stub.
    /// </summary>
    private static void Dispatch(nint stateAddress,nint routeAddress)
    {
        var route=(Route?)GCHandle.FromIntPtr(routeAddress).Target??throw new InvalidOperationException("Win16 call route has expired.");
        var state=Marshal.PtrToStructure<MachineState>(stateAddress);
        // Exceptions are captured instead of thrown so they do not unwind through the native stub.
        // The finally block writes the state back even when the call fails.
        try{route.Dispatcher.Call(ref state,route.Memory,route.FunctionName,route.Distance);}catch(Exception error){route.Error=error;}finally{Marshal.StructureToPtr(state,stateAddress,false);}
    }
    private static byte[] Emit(X64Abi abi,nint bridge,nint route)
    {
        var bytes=new List<byte>();
        // The stack adjustment differs by ABI and is undone by the matching bytes before the final
        // byte.
        if(abi==X64Abi.Windows)bytes.AddRange([0x48,0x83,0xec,0x28]); else bytes.AddRange([0x48,0x83,0xec,0x08]);
        // The prefix before the route value depends on the ABI, so the route arrives as Dispatch's
        // second argument while the caller's state pointer stays in place as the first.
        bytes.AddRange(abi==X64Abi.Windows?(byte[])[0x48,0xba]:[0x48,0xbe]);AddInt64(bytes,route);
        // The bridge address is embedded as a 64-bit value and then called indirectly.
        bytes.AddRange([0x48,0xb8]);AddInt64(bytes,bridge);bytes.AddRange([0xff,0xd0]);
        if(abi==X64Abi.Windows)bytes.AddRange([0x48,0x83,0xc4,0x28]); else bytes.AddRange([0x48,0x83,0xc4,0x08]);
        bytes.Add(0xc3);return [.. bytes];
    }
    private static void AddInt64(List<byte> bytes,long value){Span<byte> temp=stackalloc byte[8];System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(temp,value);bytes.AddRange(temp.ToArray());}
    /// <summary>Releases the executable bridge and callback route.</summary>
    public void Dispose(){lock(sync){if(disposed)return;ExecutableMemory.Free(code,Artifact.Bytes.Length);if(routeHandle.IsAllocated)routeHandle.Free();disposed=true;}GC.SuppressFinalize(this);}
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate void NativeCallBridge(nint machineState,nint routeHandle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate void NativeEntry(ref MachineState state);
    /// <summary>
    /// Error is cleared and read by Invoke around each call. The lock in Invoke makes sure an error
    /// belongs to the current call.
    /// </summary>
    private sealed class Route
    {
        public required Win16CallDispatcher Dispatcher{get;init;}public required SegmentMemory Memory{get;init;}
        public required string FunctionName{get;init;}public required CallDistance Distance{get;init;}
        public Exception? Error{get;set;}
    }
}
