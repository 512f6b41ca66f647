/*
 * Runs translated far procedures as callbacks from the host. Win16CallbackMachine.Invoke checks
 * the signature, the nesting depth, the argument count and the target. It then maps a fresh stack
 * segment, pushes the argument words and calls through the dispatcher. It checks that the callee
 * popped its arguments and returns AX or DX:AX. Whether the call succeeds or fails, the outer
 * machine state is restored and that stack is unmapped. Win16CallbackBinding exposes Invoke to
 * native code through a Winapi function pointer. It turns native arguments into Win16 words,
 * converting window handles through Win16WindowHandles, and reports any failure as 0 with
 * LastError set, so no exception reaches the native caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Translator.IR;

namespace Win16_Runtime
{
    /// <summary>Runs a host-to-Win16 callback on its own stack segment and restores the machine state when the callback returns.</summary>
    public sealed class Win16CallbackMachine
    {
        // Pinned to the constructing thread: callback state capture/restore is not thread-safe.
        private readonly int _ownerThread = Environment.CurrentManagedThreadId;
        /// <summary>
        /// This is a public mutable field so Invoke and the dispatcher can pass it by ref. Invoke
        /// puts the saved outer state back on exit, so any register changes a callback makes are
        /// discarded.
        /// </summary>
        public MachineState State;
        public SegmentMemory Memory { get; }
        public Win16CallDispatcher Dispatcher { get; }
        /// <summary>
        /// Counts callbacks that are running now, including ones re-entered from inside a callback.
        /// It is checked against MaxDepth before any stack segment is mapped.
        /// </summary>
        public int Depth { get; private set; }
        public int MaxDepth { get; }
        public Win16CallbackMachine(SegmentMemory memory, Win16CallDispatcher dispatcher, MachineState state, int maxDepth = 8)
        { if(maxDepth<1) throw new ArgumentOutOfRangeException(nameof(maxDepth)); Memory=memory; Dispatcher=dispatcher; State=state; MaxDepth=maxDepth; }
        // Callbacks are expected synchronously on the owner thread; a call from any other thread is refused.
        public uint Invoke(Win16CallbackReference callback,IReadOnlyList<ushort> words)
        { if(Environment.CurrentManagedThreadId!=_ownerThread) throw new NotSupportedException("Cross-thread callbacks are not supported.");
          if(!Enum.IsDefined(callback.Signature)) throw new ArgumentException("Unknown callback signature.");
          if(Depth>=MaxDepth) throw new InvalidOperationException("Callback nesting limit exceeded.");
          // EnumWindows callbacks take three words: the low and high halves of the user value,
          // then the window id. Every other signature takes five words.
          int expected=callback.Signature==Win16CallbackSignature.EnumWindows?3:5; if(words.Count!=expected) throw new ArgumentException("Callback argument count does not match its signature.");
          if(callback.Target==default||!Dispatcher.IsTranslatedFar(callback.Target)) throw new KeyNotFoundException("Callback target is not a registered translated far procedure.");
          // Picks the lowest selector in 0xD000..0xEFFF that Memory has not mapped, so each nested
          // callback gets its own stack. Zero can still mean "none found" because it lies outside
          // the range.
          ushort stackSelector=0; for(int candidate=0xD000;candidate<=0xEFFF;candidate++) if(!Memory.TryGetSegment((ushort)candidate,out _)){stackSelector=(ushort)candidate;break;}
          if(stackSelector==0) throw new InvalidOperationException("No callback stack selector is available.");
          var callbackStack=new Win16Segment(stackSelector,0x10000,true,true); Memory.Map(callbackStack);
          var outer=State;
          Depth++;
          // The stack starts at 0xFF00, BP is cleared and bit 0x0400 of the flags is cleared. The
          // words are pushed last to first, so the first list element is on top when the call
          // begins.
          try { State.SS=stackSelector; State.SP=0xff00; State.SPHigh=0; State.BP=0; State.BPHigh=0; State.Flags&=0xFBFF; foreach(ushort word in Enumerable.Reverse(words)) Win16Stack.Push(ref State,Memory,word);
               Dispatcher.Call(ref State,Memory,callback.Target,CallDistance.Far);
               // SP must be back at 0xFF00 in the same segment, meaning the callee removed its own
               // argument words. Otherwise the call counts as failed, and the finally block still
               // restores the state.
               if(State.SP!=0xff00||State.SS!=stackSelector) throw new InvalidOperationException("Callback callee did not clean its declared arguments.");
               // For example, DX=0x0001 and AX=0x0002 give 0x00010002 for a window procedure,
               // while EnumWindows returns only AX.
               return callback.Signature==Win16CallbackSignature.EnumWindows?State.AX:(uint)State.AX|((uint)State.DX<<16); }
          finally { State=outer; Depth--; if(Memory.TryGetSegment(stackSelector,out Win16Segment current)&&ReferenceEquals(current,callbackStack)) Memory.Unmap(stackSelector); }
        }
    }

    /// <summary>Host-owned callback entry that retains every handle required to safely re-enter generated Win16 code.</summary>
    public sealed class Win16CallbackBinding : System.IDisposable
    {
        private readonly Win16CallbackMachine _machine;
        private readonly Win16WindowHandles _handles;
        private bool _disposed;
        public Win16CallbackReference Reference { get; }
        /// <summary>
        /// Reset to null at the start of each invocation. Because both entry points return 0 on
        /// failure, this is the only way to tell a failure from a callback that really returned 0.
        /// </summary>
        public Exception? LastError { get; private set; }
        /// <summary>
        /// Incremented only after every check passes, just before the machine call.
        /// </summary>
        public int InvocationCount { get; private set; }
        /// <summary>
        /// Throws once disposed or when not on Windows. The pointer wraps _entry, which is held in
        /// a field of this binding.
        /// </summary>
        public IntPtr NativePointer { get { ObjectDisposedException.ThrowIf(_disposed,this); if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Native callback entries use the Windows ABI."); return System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(_entry); } }
        private readonly Delegate _entry;
        /// <summary>
        /// When this is null, InvokeWindow refuses every message.
        /// </summary>
        private readonly HashSet<uint>? _allowedMessages;
        /// <summary>
        /// Any signature other than EnumWindows gets the window entry.
        /// </summary>
        public Win16CallbackBinding(Win16CallbackMachine machine,Win16WindowHandles handles,Win16CallbackReference reference,IEnumerable<uint>? allowedMessages=null)
        { if(!Enum.IsDefined(reference.Signature)) throw new ArgumentException("Unknown callback signature."); if(reference.Target==default||!machine.Dispatcher.IsTranslatedFar(reference.Target)) throw new ArgumentException("Callback target must be a registered translated far procedure."); _machine=machine;_handles=handles;Reference=reference;_allowedMessages=allowedMessages==null?null:new(allowedMessages); _entry=reference.Signature!=Win16CallbackSignature.EnumWindows?new WindowEntry(InvokeWindow):new EnumEntry(InvokeEnum); }
        // The enumeration user value is pointer-sized on the host but a dword in Win16; values that do not fit a signed or unsigned dword are refused.
        public int InvokeEnum(nint hwnd,nint user) { LastError=null; try{ ObjectDisposedException.ThrowIf(_disposed,this); if(Reference.Signature!=Win16CallbackSignature.EnumWindows) throw new InvalidOperationException("Wrong callback signature."); long wide=(long)user; if(wide<int.MinValue||wide>uint.MaxValue) throw new NotSupportedException("Enumeration user value must fit a Win16 dword, not a native pointer."); InvocationCount++; return _machine.Invoke(Reference,new[]{(ushort)wide,(ushort)(wide>>16),_handles.GetId(hwnd)})!=0?1:0;} catch(Exception error){LastError=error;return 0;} }
        /// <summary>
        /// message and wParam must fit in 16 bits and lParam must fit in a signed dword. For
        /// example, lParam=-1 becomes lp=0xFFFFFFFF and is pushed as 0xFFFF, 0xFFFF. A DX:AX result
        /// of 0xFFFFFFFF casts to -1.
        /// </summary>
        public nint InvokeWindow(nint hwnd,uint message,nuint wParam,nint lParam) { LastError=null; try{ ObjectDisposedException.ThrowIf(_disposed,this); if(Reference.Signature!=Win16CallbackSignature.WindowProcedure) throw new InvalidOperationException("Wrong callback signature."); if(message>0xffff || (ulong)wParam>0xffff || (long)lParam<int.MinValue || (long)lParam>int.MaxValue) throw new NotSupportedException("Window message arguments exceed the supported Win16 value widths."); if(_allowedMessages==null||!_allowedMessages.Contains(message)) throw new NotSupportedException($"Window message 0x{message:X} is not declared safe by this callback binding."); InvocationCount++; uint lp=(uint)(long)lParam; return (int)_machine.Invoke(Reference,new[]{(ushort)lp,(ushort)(lp>>16),(ushort)wParam,(ushort)message,_handles.GetId(hwnd)});} catch(Exception error){LastError=error;return 0;} }
        /// <summary>
        /// Only marks the binding disposed. Later invocations fail with ObjectDisposedException,
        /// which is caught and reported as 0, and NativePointer then throws.
        /// </summary>
        public void Dispose() { _disposed=true; GC.KeepAlive(_entry); }
        /// <summary>
        /// Winapi selects the platform's default native calling convention, so native callers can
        /// invoke the pointer directly.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)] private delegate int EnumEntry(nint hwnd,nint user);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)] private delegate nint WindowEntry(nint hwnd,uint message,nuint wParam,nint lParam);
    }
}
