/*
 * Runs translated Win16 code as a graph of native blocks keyed by original segment:offset
 * addresses, which must be approved through the constructor's bindings or added later as thunks or
 * module procedures. Execute pushes a sentinel return address and then runs the block the current
 * context names. Each block must call Transfer through the dispatcher hook to pick what runs next:
 * another block, a registered import adapter followed by a simulated far return, or the end of the
 * context when a return reaches its sentinel. Resolve checks every destination and also accepts
 * aliases of approved code loaded at other selectors. Contexts nest up to the depth limit, and
 * each context has its own transfer budget.
 */
using Translator.IR;

namespace Win16_Runtime;

// Owns one source/API-approved block graph plus the only permitted import/special transfer
// adapter. Near targets must stay in the current code segment. Control-stack cleanup uses
// the active stack selector. Unimplemented imports fail explicitly.
public sealed class Win16ProgramControl : IDisposable
{
    /// <summary>
    /// Key in the exception's Data that holds the identity of an import reached without a
    /// registered adapter.
    /// </summary>
    public const string UnimplementedImportIdentityKey = "Win16.UnimplementedImportIdentity";
    /// <summary>
    /// The constructor reserves this selector for instance thunk addresses, and CreateInstanceThunk
    /// refuses while a real segment is mapped there.
    /// </summary>
    private const ushort DispatchSelector=0xF200;
    /// <summary>
    /// Thunks sit 8 bytes apart from offset 0x1000, so the last of 4096 slots lands at
    /// 0x1000+4095*8 = 0x8FF8, which still fits in 16 bits.
    /// </summary>
    private const int InstanceThunkBase=0x1000;
    private const int InstanceThunkCapacity=4096;
    private const ushort TaskModuleSegment=0xF100;
    private const ushort FarEntrySegment=0xFFF8;
    /// <summary>
    /// Transfer form codes: forms 4 and 5 are returns, and forms 1 to 3 are a far jump or calls.
    /// Any other value up to 3, such as 0, takes the jump path with neither push nor far set, so it
    /// acts as a near jump.
    /// </summary>
    private const ushort FarJump=1, NearCall=2, FarCall=3, NearReturn=4, FarReturn=5;
    /// <summary>
    /// State for one Execute call. Next holds the continuation that Transfer schedules, Returned is
    /// set once a return reaches the sentinel, and Transfers counts how many blocks have run.
    /// </summary>
    private sealed class Context(Win16CodeAddress sentinel)
    {
        public Win16CodeAddress Sentinel = sentinel; public Win16ProgramBinding? Next; public bool Returned;
        public long Transfers;
    }
    private readonly Dictionary<Win16CodeAddress,Win16ProgramBinding> _bindings;
    private readonly Dictionary<Win16CodeAddress,Win16ProgramImport> _services=new();
    private readonly Win16CallDispatcher _dispatcher;
    private readonly SegmentMemory _memory;
    private readonly Stack<Context> _contexts=new();
    private readonly long _maximumTransfers;
    private readonly int _maximumDepth;
    private readonly int _maximumEntries;
    /// <summary>
    /// Maps each approved code selector to the storage identity and origin of its segment, so
    /// Resolve can match the same bytes loaded at another selector.
    /// </summary>
    private readonly Dictionary<ushort,(object Identity,int Origin)> _codeStorage=new();
    private readonly HashSet<Win16CodeAddress> _instanceThunks=new();
    /// <summary>
    /// Only grows, so the slot of a freed thunk is never handed out again.
    /// </summary>
    private int _nextInstanceThunk;
    private bool _disposed;

    public Win16ProgramControl(IEnumerable<Win16ProgramBinding> approved,SegmentMemory memory,
        Win16CallDispatcher dispatcher,int maximumEntries=65536,long maximumTransfers=1000000,
        int maximumDepth=8)
    {
        // The entry count must be 1..65536, the transfer budget must be positive, and nesting
        // depth must be 1..64.
        if(maximumEntries<1||maximumEntries>65536||maximumTransfers<1
            ||maximumDepth<1||maximumDepth>64)
            throw new ArgumentOutOfRangeException(nameof(maximumEntries));
        _maximumEntries=maximumEntries;
        memory.ReserveSelector(DispatchSelector);
        _memory=memory; _dispatcher=dispatcher;
        _maximumTransfers=maximumTransfers; _maximumDepth=maximumDepth;
        _bindings=new Dictionary<Win16CodeAddress,Win16ProgramBinding>();
        foreach(Win16ProgramBinding binding in approved)
        {
            // A Code binding must carry an Entry and an Import binding must not. Segment 0, blank
            // identities, duplicate addresses and bindings past the entry limit are all rejected.
            if((binding.Kind!=Win16ProgramAddressKind.Code&&binding.Kind!=Win16ProgramAddressKind.Import)
                ||binding.Address.Segment==0||string.IsNullOrWhiteSpace(binding.Identity)
                ||(binding.Kind==Win16ProgramAddressKind.Code)!=(binding.Entry!=null)
                ||_bindings.Count==maximumEntries
                ||!_bindings.TryAdd(binding.Address,binding))
                throw new InvalidDataException("Invalid, duplicate or over-limit native program binding.");
        }
        // Independent live loads expose the same original bytes at distinct selectors.
        foreach(Win16ProgramBinding code in _bindings.Values.Where(
            b=>b.Kind==Win16ProgramAddressKind.Code))
        {
            // Only executable segments are recorded, and the first code binding seen for a
            // selector fixes that selector's entry.
            if(memory.TryGetSegment(code.Address.Segment,out var segment)
                &&segment.IsExecutable)
                _codeStorage.TryAdd(code.Address.Segment,
                    (segment.StorageIdentity,segment.Origin));
        }
        // A dispatcher can have only one owner at a time; Dispose clears the hook so another
        // instance can take it.
        if(dispatcher.ControlTransfer!=null)
            throw new InvalidOperationException("Dispatcher already has a program owner.");
        dispatcher.ControlTransfer=new Win16ControlTransfer(Transfer);
    }
    public Win16ProgramBinding Resolve(Win16CodeAddress pointer,bool callback=false)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        // The alias search runs only when there is no direct binding and the offset lies inside an
        // executable segment.
        if(!_bindings.TryGetValue(pointer,out var binding)
            &&_memory.TryGetSegment(pointer.Segment,out var source)
            &&source.IsExecutable&&pointer.Offset<source.Size)
        {
            foreach(var alias in _codeStorage)
                if(alias.Value.Identity==source.StorageIdentity
                    &&alias.Value.Origin==source.Origin
                    &&_bindings.TryGetValue(
                        new Win16CodeAddress(alias.Key,pointer.Offset),out var template)
                    &&template.Kind==Win16ProgramAddressKind.Code)
                {
                    // If selectors 1234 and 2000 share storage identity and origin, and 1234:0010
                    // is approved code, then 2000:0010 resolves to a copy of that binding whose
                    // Address is 2000:0010.
                    binding=template with {Address=pointer}; break;
                }
        }
        // Callbacks and entry points must land on code. Import addresses are accepted only when
        // callback is false.
        if(binding is null||(callback&&binding.Kind!=Win16ProgramAddressKind.Code))
            throw new InvalidOperationException(
                $"Unapproved original code address {pointer.Segment:X4}:{pointer.Offset:X4}.");
        return binding;
    }
    // Creates a fresh original-width pointer for MakeProcInstance. Each transfer through it
    // loads the supplied data selector into AX and jumps far to the approved target.
    public Win16CodeAddress CreateInstanceThunk(Win16CodeAddress target,ushort instance)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        Resolve(target,true);
        // An unusable data selector, exhausted slots, a full binding table or a mapped dispatch
        // selector all return the zero address instead of throwing.
        if(!_memory.TryGetSegment(instance,out var data)||data.IsDisposed||data.IsExecutable
            ||!data.CanRead||_nextInstanceThunk>=InstanceThunkCapacity
            ||_bindings.Count>=_maximumEntries
            ||_memory.TryGetSegment(DispatchSelector,out _))
            return default;
        Win16CodeAddress pointer=new(DispatchSelector,
            checked((ushort)(InstanceThunkBase+_nextInstanceThunk*8)));
        if(_bindings.ContainsKey(pointer)) return default;
        try
        {
            // Capacity is grown before anything is added, so an OutOfMemoryException is caught
            // while neither collection has changed yet.
            _bindings.EnsureCapacity(_bindings.Count+1);
            _instanceThunks.EnsureCapacity(_instanceThunks.Count+1);
            Win16ProgramBinding binding=new(pointer,Win16ProgramAddressKind.Code,
                $"MakeProcInstance:{target.Segment:X4}:{target.Offset:X4}:{instance:X4}",
                new Win16NativeBlock((ref MachineState state)=>
                {
                    // A replaced or disposed data segment invalidates the thunk.
                    if(!_memory.TryGetSegment(instance,out var current)
                        ||!ReferenceEquals(current,data)||current.IsDisposed)
                        throw new InvalidOperationException(
                            "Procedure instance data selector has expired.");
                    // A far jump pushes nothing, so the target sees the caller's own return
                    // address, with the instance selector in AX.
                    state.AX=instance;
                    Transfer(ref state,_memory,
                        (uint)target.Segment<<16|target.Offset,
                        FarJump);
                    return 0;
                }));
            _bindings.Add(pointer,binding);
            _instanceThunks.Add(pointer);
            _nextInstanceThunk++;
            return pointer;
        } catch(OutOfMemoryException) { return default; }
    }
    // Releases only a thunk created by CreateInstanceThunk. Ordinary bindings remain.
    public void FreeInstanceThunk(Win16CodeAddress address)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        // Addresses that CreateInstanceThunk did not create are left untouched, even if they are
        // bound.
        if(_instanceThunks.Remove(address)) _bindings.Remove(address);
    }
    public void RegisterImport(Win16CodeAddress address,Win16ProgramImport service)
    {
        ArgumentNullException.ThrowIfNull(service);
        // Resolve throws for an unapproved address. The binding must be an Import kind, and each
        // import takes only one adapter.
        if(Resolve(address).Kind!=Win16ProgramAddressKind.Import
            ||!_services.TryAdd(address,service))
            throw new InvalidOperationException("Import adapter requires one approved import identity.");
    }
    // Registers a cataloged Win16TaskModules procedure at its export offset in the task
    // module segment, bound to the supplied adapter.
    public void RegisterModuleProcedure(Win16CodeAddress address,string identity,
        Win16ProgramImport service)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        // SingleOrDefault yields the default entry when no catalog name matches; its null Proc
        // then causes the rejection below.
        var catalog=Win16TaskModules.Procedures.SingleOrDefault(
            p=>$"MMSYSTEM.{p.Proc}"==identity);
        if(address.Segment!=TaskModuleSegment
            ||address.Offset!=catalog.Code||catalog.Proc is null
            ||_bindings.Count>=_maximumEntries||_bindings.ContainsKey(address))
            throw new InvalidOperationException(
                "Dynamic service is not an approved source-evidenced module export.");
        _bindings.Add(address,new(address,Win16ProgramAddressKind.Import,identity,null));
        _services.Add(address,service);
    }
    /// <summary>
    /// Reads every byte of the range first, so a bad stack fails before any push or pop changes
    /// state. Offsets wrap within 64K.
    /// </summary>
    private void ValidateStack(ushort ss,ushort sp,int count)
    {
        Win16Segment stack=_memory.GetSegment(ss);
        if(!stack.CanRead||!stack.CanWrite)
            throw new InvalidOperationException("Control stack requires readable/writable storage.");
        for(int index=0;index<count;index++)
            _memory.ReadByte(ss,unchecked((ushort)(sp+index)));
    }
    /// <summary>
    /// Invoke pushes the arguments and the sentinel return address. Enter pushes nothing, so its
    /// context ends only if a return happens to reach the reserved sentinel.
    /// </summary>
    public void Invoke(ref MachineState state,Win16CodeAddress target,
        CallDistance distance=CallDistance.Far,ReadOnlySpan<ushort> arguments=default)
        => Execute(ref state,target,distance,arguments,true);
    public void Enter(ref MachineState state,Win16CodeAddress target)
        => Execute(ref state,target,CallDistance.Far,default,false);
    private void Execute(ref MachineState state,Win16CodeAddress target,
        CallDistance distance,ReadOnlySpan<ushort> arguments,bool pushFrame)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        if(distance!=CallDistance.Near&&distance!=CallDistance.Far
            ||_contexts.Count>=_maximumDepth)
            throw new InvalidOperationException("Invalid invocation distance or nested execution limit.");
        Win16ProgramBinding entry=Resolve(target,true);
        // A near entry reserves its sentinel in the caller's code segment, so the target must
        // share it.
        if(distance==CallDistance.Near&&target.Segment!=state.CS)
            throw new InvalidOperationException("Near entry crosses code segments.");
        // Reserve an original-width code address that no approved binding occupies.
        ushort offset=ushort.MaxValue,segment=distance==CallDistance.Far
            ?FarEntrySegment:target.Segment;
        // Searches downward from offset 0xFFFF for an unbound address. For example, if FFF8:FFFF
        // is bound, the sentinel becomes FFF8:FFFE.
        for(;_bindings.ContainsKey(new(segment,offset));offset--)
            if(offset==0) throw new InvalidOperationException("No available original-width return token.");
        Win16CodeAddress sentinel=new(segment,offset);
        if(pushFrame)
        {
            // Three arguments on a far call need 3*2+4 = 10 bytes, including the two-word return
            // address.
            int frame=checked(arguments.Length*2+(distance==CallDistance.Far?4:2));
            if(frame>65536)
                throw new InvalidOperationException("Invocation stack arguments exceed original stack width.");
            ValidateStack(state.SS,unchecked((ushort)(state.SP-frame)),frame);
            // Arguments are pushed last to first, so arguments[0] ends up just above the return
            // address.
            for(int index=arguments.Length-1;index>=0;index--)
                Win16Stack.Push(ref state,_memory,arguments[index]);
            if(distance==CallDistance.Far) Win16Stack.Push(ref state,_memory,sentinel.Segment);
            Win16Stack.Push(ref state,_memory,sentinel.Offset);
        }
        Context context=new(sentinel) { Next=entry };
        _contexts.Push(context);
        // CS:IP are restored only on normal completion. After an exception they keep the failing
        // block's address, while finally still pops the context.
        ushort savedCS=state.CS,savedIP=state.IP;
        try
        {
            while(!context.Returned)
            {
                // The budget applies to each context separately, so a nested Execute starts
                // counting from zero.
                if(context.Transfers>=_maximumTransfers)
                    throw new InvalidOperationException("Native block transfer budget exhausted.");
                context.Transfers++;
                Win16ProgramBinding current=context.Next
                    ??throw new InvalidOperationException("Compiled block did not select a continuation.");
                // Next is cleared before the block runs, so the block must schedule a continuation
                // again or the next iteration throws.
                context.Next=null;
                state.CS=current.Address.Segment; state.IP=current.Address.Offset;
                current.Entry!(ref state);
            }
            state.CS=savedCS; state.IP=savedIP;
        } finally { _contexts.Pop(); }
    }
    // The generated block has completed all architectural machine effects. This callback
    // validates that the block belongs to the active graph, performs only software-controlled
    // stack cleanup, and schedules the sole named continuation or ends a sentinel frame.
    private void Transfer(ref MachineState state,SegmentMemory suppliedMemory,uint value,ushort form)
    {
        // Transfer must come from an active Execute on this instance's memory, with a known form.
        if(_disposed||_contexts.Count==0||!ReferenceEquals(_memory,suppliedMemory)
            ||form>FarReturn)
            throw new InvalidOperationException("Invalid native control-flow context or effect.");
        Context context=_contexts.Peek();
        // A block may call Transfer only once.
        if(context.Next!=null||context.Returned)
            throw new InvalidOperationException("Block scheduled multiple continuations.");
        if(form>=NearReturn)
        {
            bool farReturn=form==FarReturn;
            int bytes=farReturn?4:2;
            ValidateStack(state.SS,state.SP,bytes);
            ushort offset=_memory.ReadWord(state.SS,state.SP);
            // A near return keeps the current CS and reads only the offset word.
            ushort segment=farReturn?_memory.ReadWord(state.SS,unchecked((ushort)(state.SP+2))):state.CS;
            Win16CodeAddress destination=new(segment,offset);
            // Returns supply no adapter identity. A valid return to a live sentinel completes
            // its context. Every stale, forged or cross-graph code address is rejected.
            var next=destination==context.Sentinel?null:Resolve(destination,true);
            // For a far return with value 6 and SP 0x0100, the offset is read at 0x0100 and the
            // segment at 0x0102, and SP becomes 0x0100+4+6 = 0x010A.
            if(value>ushort.MaxValue) throw new InvalidOperationException("Return cleanup exceeds original width.");
            // Pascal order: the callee removes caller arguments when it returns.
            state.SP=unchecked((ushort)(state.SP+bytes+value));
            state.CS=segment; state.IP=offset;
            if(destination==context.Sentinel) context.Returned=true;
            else context.Next=next;
            return;
        }
        // For jumps and calls, value packs the target as segment<<16|offset. For returns, it is
        // the number of argument bytes to remove.
        Win16CodeAddress target=new((ushort)(value>>16),(ushort)value);
        bool push=form==NearCall||form==FarCall;
        bool far=form==FarCall||form==FarJump;
        if(!far&&target.Segment!=state.CS)
            throw new InvalidOperationException("Near control transfer crosses segments.");
        // Resolve is called without the callback flag, so an import address can be a destination
        // here.
        Win16ProgramBinding destinationBinding=Resolve(target);
        // A near jump has to stay in the current segment's code, because no adapter can be reached
        // this way.
        if(!push&&!far&&destinationBinding.Kind!=Win16ProgramAddressKind.Code)
            throw new InvalidOperationException("A near jump cannot enter an import namespace.");
        // An import needs a far transfer and a registered adapter; otherwise the exception carries
        // the identity in Data and nothing is pushed.
        if(destinationBinding.Kind==Win16ProgramAddressKind.Import&&
            (!far||!_services.ContainsKey(target)))
            throw new NotSupportedException($"Unimplemented original import {destinationBinding.Identity}; no signature or return value guessed.")
                { Data = { [UnimplementedImportIdentityKey] = destinationBinding.Identity } };
        // The current CS:IP becomes the return address, and the stack is validated before anything
        // is written.
        if(push)
        {
            int bytes=far?4:2;
            ValidateStack(state.SS,unchecked((ushort)(state.SP-bytes)),bytes);
            if(far) Win16Stack.Push(ref state,_memory,state.CS);
            Win16Stack.Push(ref state,_memory,state.IP);
        }
        // A code destination only runs when Execute's loop reaches the next iteration.
        if(destinationBinding.Kind==Win16ProgramAddressKind.Code) { context.Next=destinationBinding; return; }
        ushort stackSegment=state.SS;
        state.CS=target.Segment; state.IP=target.Offset;
        // The adapter runs with CS:IP set to the import address and returns the number of argument
        // bytes it removes.
        ushort returnBytes=_services[target](ref state,_memory);
        if(state.SS!=stackSegment) throw new InvalidOperationException("Import adapter changed the active original stack segment.");
        // A far return then ends the call. After a far call it pops the address pushed just above;
        // after a far jump it pops whatever far address is already on the stack.
        Transfer(ref state,_memory,returnBytes,FarReturn);
    }

    public void Dispose()
    {
        // An active Execute still needs its bindings, so disposal is refused mid-run; repeated
        // calls after that do nothing.
        if(_contexts.Count!=0) throw new InvalidOperationException("Cannot release active native program entries.");
        if(_disposed) return; _disposed=true;
        _dispatcher.ControlTransfer=null; _services.Clear(); _bindings.Clear();
        _instanceThunks.Clear();
    }
}
