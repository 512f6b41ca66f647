using Translator.IR;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Win16_Runtime;

/// <summary>Registry and executor for directly resolved translated and emulated Win16 entries.</summary>
public sealed class Win16CallDispatcher
{
    public Win16ControlTransfer ControlTransfer { get; set; }

    private readonly Dictionary<string, Function> _byName = new(StringComparer.Ordinal);
    private readonly Dictionary<Win16CodeAddress, Function> _byAddress = [];
    /// <summary>
    /// At most one service per vector; a second registration throws rather than replacing the
    /// first.
    /// </summary>
    private readonly Dictionary<byte, Win16InterruptService> _interrupts = [];

    public void RegisterInterrupt(byte vector, Win16InterruptService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        if (!_interrupts.TryAdd(vector, service))
            throw new InvalidOperationException($"Interrupt {vector:X2} already has a service adapter.");
    }

    /// <summary>Implements x86 interrupt FLAGS/CS/IP frame, IF clearing and IRET.</summary>
    public void Interrupt(ref MachineState state, SegmentMemory memory, byte vector)
    {
        if (!_interrupts.TryGetValue(vector, out var service))
            throw new NotSupportedException($"No interrupt service adapter for vector {vector:X2}.");

        // Reserve/write the full hardware frame before changing guest state; a
        // failure during capacity validation must leave SS/SP/FLAGS/CS/IP intact.
        var ss = state.SS;
        var originalSp = state.SP;
        var cs = state.CS;
        var ip = state.IP;
        var flags = state.Flags;
        // Probes the three frame words (SP-2, SP-4, SP-6, wrapping past 0) before any push, so an
        // unmapped or read-only stack throws while registers are untouched.
        foreach (var offset in new[] { 2, 4, 6 })
        {
            if (!memory.GetSegment(ss).CanWrite)
                throw new InvalidOperationException("Interrupt stack is read-only.");
            _ = memory.ReadWord(ss, unchecked((ushort)(originalSp - offset)));
        }
        Win16Stack.Push(ref state, memory, flags);
        Win16Stack.Push(ref state, memory, cs);
        Win16Stack.Push(ref state, memory, ip);
        state.Flags = unchecked((ushort)(flags & ~0x0300)); // IF and TF cleared by INT.

        try
        {
            service(ref state, memory, vector);
            // The service must leave SS unchanged and SP exactly on the three-word frame, e.g.
            // entry SP 0x1000 must come back as 0x0FFA.
            if (state.SS != ss || state.SP != unchecked((ushort)(originalSp - 6)))
                throw new InvalidOperationException("Interrupt service corrupted the original stack frame.");
            // A service may change state freely, but not the saved return address; only a return
            // to the interrupted CS:IP is handled.
            var returnIp = memory.ReadWord(ss, state.SP);
            var returnCs = memory.ReadWord(ss, unchecked((ushort)(state.SP + 2)));
            if (returnIp != ip || returnCs != cs) throw new NotSupportedException(
                "Interrupt return to a different original address requires verified control-flow resolution.");
            // Pops run in reverse push order, so FLAGS comes back from the frame, including the IF
            // and TF bits cleared above.
            state.IP = Win16Stack.Pop(ref state, memory);
            state.CS = Win16Stack.Pop(ref state, memory);
            state.Flags = Win16Stack.Pop(ref state, memory);
        }
        catch
        {
            // Any failure, including one from the service itself, restores the registers before
            // rethrowing.
            state.SS = ss; state.SP = originalSp; state.CS = cs; state.IP = ip; state.Flags = flags; throw;
        }
    }

    /// <summary>Registers a generated function body with its exact entry distance.</summary>
    public void Register(string name, Win16CodeAddress address, CallDistance distance,
        Win16TranslatedFunction body)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(body);
        if (distance is not CallDistance.Near and not CallDistance.Far)
            throw new ArgumentException("Translated functions must declare near or far entry distance.", nameof(distance));
        // Both keys are checked before either map is written, so a duplicate leaves both maps
        // unchanged.
        if (_byName.ContainsKey(name))
            throw new InvalidOperationException("Translated function '" + name + "' is already registered.");
        if (_byAddress.ContainsKey(address))
            throw new InvalidOperationException($"Translated function address {address.Segment:X4}:{address.Offset:X4} is already registered.");
        // The false flag marks a translated body; Tail, IsTranslatedFar and TryResolveApi treat it
        // differently from runtime services.
        var function = new Function(name, address, distance, body, false);
        _byName.Add(name, function);
        _byAddress.Add(address, function);
    }

    /// <summary>Registers an external runtime service by exact far address.</summary>
    public void RegisterRuntimeService(string name, Win16CodeAddress address, CallDistance distance,
        Win16TranslatedFunction body)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(body);
        if (distance is not CallDistance.Near and not CallDistance.Far)
            throw new ArgumentException("Runtime services must declare near or far entry distance.", nameof(distance));
        if (_byName.ContainsKey(name))
            throw new InvalidOperationException($"Win16 target '{name}' is already registered.");
        if (_byAddress.ContainsKey(address))
            throw new InvalidOperationException($"Win16 target address {address.Segment:X4}:{address.Offset:X4} is already registered.");
        var function = new Function(name, address, distance, body, true);
        _byName.Add(name, function);
        _byAddress.Add(address, function);
    }

    /// <summary>
    /// Registers callable REF or emulated stub metadata with its final concrete
    /// entry, operation, word-size, signedness, and cleanup semantics.
    /// </summary>
    public void RegisterApi(Win16ApiMetadata api, ushort segment, Win16TranslatedFunction implementation)
    {
        // Throws before registering anything, so unsupported imports never get an address.
        if (!api.Supported) throw new NotSupportedException("Unsupported import " + api.Identity.CanonicalName);
        RegisterRuntimeService(api.Identity.CanonicalName, new Win16CodeAddress(segment, api.EntryOffset),
            CallDistance.Far, (ref state, memory, dispatcher, call) =>
            {
                // Whatever cleanup the implementation returns is discarded; the metadata's
                // CleanupBytes alone decides how many argument bytes the far return removes.
                implementation(ref state, memory, dispatcher, call);
                return api.CleanupBytes;
            });
        // The with-expression makes a new record, so both maps are rewritten to keep pointing at
        // the same entry.
        var function = _byName[api.Identity.CanonicalName] with { Api = api };
        _byName[api.Identity.CanonicalName] = function;
        _byAddress[function.Address] = function;
    }

    /// <summary>
    /// False for unknown addresses, runtime services and near entries.
    /// </summary>
    public bool IsTranslatedFar(Win16CodeAddress target)
        => _byAddress.TryGetValue(target, out var function)
           && !function.IsRuntimeService
           && function.Distance is CallDistance.Far;

    /// <summary>Returns the registered concrete entry for a supported API.</summary>
    public bool TryResolveApi(Win16ApiMetadata api, out Win16CodeAddress address)
    {
        // Resolves only a runtime service whose stored metadata equals the given one; a plain
        // translated function with the same name does not count.
        if (_byName.TryGetValue(api.Identity.CanonicalName, out var function)
            && function.IsRuntimeService && function.Api == api)
        {
            address = function.Address;
            return true;
        }
        address = default;
        return false;
    }

    public bool TryResolve(string name, out Win16CodeAddress address)
    {
        // Unlike TryResolveApi, this accepts every registered kind of entry.
        if (_byName.TryGetValue(name, out var function))
        {
            address = function.Address;
            return true;
        }
        address = default;
        return false;
    }

    /// <summary>Resolves a callable name and delegates to <see cref="Call(ref MachineState, SegmentMemory, Win16CodeAddress, CallDistance)"/>.</summary>
    public void Call(ref MachineState state, SegmentMemory memory, string functionName, CallDistance distance)
    {
        if (!_byName.TryGetValue(functionName, out var function))
            throw new KeyNotFoundException("No translated function named '" + functionName + "' is registered.");
        Call(ref state, memory, function, distance);
    }

    public void Call(ref MachineState state, SegmentMemory memory, Win16CodeAddress target, CallDistance distance)
    {
        if (!_byAddress.TryGetValue(target, out var function))
            throw new KeyNotFoundException($"No translated function at {target.Segment:X4}:{target.Offset:X4} is registered.");
        Call(ref state, memory, function, distance);
    }

    /// <summary>Transfers to a registered entry without allocating a return frame; the new body returns to its caller.</summary>
    public ushort Tail(ref MachineState state, SegmentMemory memory,
        Win16CodeAddress target, bool farJump)
    {
        // Runtime services are excluded, and a near jump must stay inside the current code
        // segment.
        if (!_byAddress.TryGetValue(target, out var function)
            || function.IsRuntimeService
            || (!farJump && target.Segment != state.CS))
            throw new InvalidOperationException($"Invalid translated tail target {target.Segment:X4}:{target.Offset:X4}.");

        // No return frame is pushed and SP is unchanged, so the target sees the caller's entry SP,
        // and its cleanup value goes back to whoever made the original call.
        state.CS = target.Segment;
        state.IP = target.Offset;
        return function.Body(ref state, memory, this, new Win16CallContext(function.Name, target,
            farJump ? CallDistance.Far : CallDistance.Near, target, state.SP, false));
    }

    private void Call(ref MachineState state, SegmentMemory memory, Function function, CallDistance distance)
    {
        ArgumentNullException.ThrowIfNull(memory);
        if (distance is not CallDistance.Near and not CallDistance.Far)
            throw new ArgumentException("Call distance must be near or far.", nameof(distance));
        // Direct translated calls encode their final entry/distance. A call
        // instruction must match that entry; an import or indirect site must go
        // through the resolver, not via this function lookup.
        if (distance != function.Distance)
            throw new InvalidOperationException(
                $"Call distance {distance} does not match {function.Distance} entry '{function.Name}'.");
        // A near entry is reachable only from its own segment, because the near return frame holds
        // no CS.
        if (distance == CallDistance.Near && state.CS != function.Address.Segment)
            throw new InvalidOperationException(
                $"Near call to '{function.Name}' crosses from CS 0x{state.CS:X4} to segment 0x{function.Address.Segment:X4}.");

        // Captured before the push so the near return can restore the calling segment.
        var previous = new Win16CodeAddress(state.CS, state.IP);
        var stackSegment = state.SS;
        // Whatever Capture records here, before the return frame is pushed, is reapplied by
        // Restore after the return.
        var convention = Win16CallingConvention.Capture(in state);
        if (distance == CallDistance.Near)
            Win16Stack.CallNear(ref state, memory, function.Address.Offset);
        else
            Win16Stack.CallFar(ref state, memory, function.Address.Segment, function.Address.Offset);

        // The context SP is taken after the return address is pushed; argument helpers count from
        // it.
        var context = new Win16CallContext(function.Name, function.Address, distance,
            previous, state.SP, function.IsRuntimeService);
        // The body returns the number of argument bytes to remove after the return address, as
        // with RET n.
        var cleanup = function.Body(ref state, memory, this, context);
        // Return metadata is bound to the value SS had after the caller pushed
        // arguments. A callee's SS changes, e.g. after a protected-mode stack
        // switch, must be restored before reading its return address.
        state.SS = stackSegment;
        if (function.Distance == CallDistance.Near) Win16Stack.ReturnNear(ref state, memory, cleanup);
        else Win16Stack.ReturnFar(ref state, memory, cleanup);
        // A near call returns within its current segment, not to the segment
        // into which the call happened to be made.
        if (distance == CallDistance.Near) state.CS = previous.Segment;
        Win16CallingConvention.Restore(ref state, convention);
    }

    private sealed record Function(string Name, Win16CodeAddress Address, CallDistance Distance,
        Win16TranslatedFunction Body, bool IsRuntimeService, Win16ApiMetadata? Api = null);
}

/// <summary>Actual Win16 convention for an API function.</summary>
public enum Win16ApiConvention
{
   /// <summary>Pascal: caller supplies arguments and callee cleans the stack.</summary>
   Pascal,
   /// <summary>Cdecl: caller supplies and cleans the variable argument stack.</summary>
   Cdecl
}

/// <summary>Order in which arguments are pushed onto the guest stack.</summary>
public enum Win16ArgumentOrder
{
   /// <summary>First argument is pushed first.</summary>
   LeftToRight,
   /// <summary>Last argument is pushed first.</summary>
   RightToLeft
}

/// <summary>Resolution of a call target.</summary>
public enum Win16CallTargetKind
{
   /// <summary>Target inside the translated program.</summary>
   Internal,
   /// <summary>Target in an imported module.</summary>
   Imported,
   /// <summary>Target computed at run time.</summary>
   Dynamic,
   /// <summary>Target that could not be resolved.</summary>
   Unresolved
}

/// <summary>Destination interpretation for a far or near control transfer.</summary>
public delegate void Win16ControlTransfer(ref MachineState state, SegmentMemory memory,
   uint value, ushort form);
