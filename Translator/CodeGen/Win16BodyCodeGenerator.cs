/*
 * Lowers one IR function of 16-bit x86 instructions into an AMD64 body with the signature recorded
 * in the artifact: it takes a runtime context and a MachineState, and returns a 16-bit count of
 * argument bytes to clean up. Generate walks the instructions in order and appends bytes to one
 * buffer. Guest registers and flags live only in MachineState fields, so each instruction is a
 * chain of small steps: Read loads a value into EAX, the host operation runs, SaveFlags merges the
 * changed flags back, and Write stores the result. Memory, stack, string, divide, interrupt and
 * control-transfer work is done by calls to `__win16_*` runtime symbols, which are recorded as
 * relocations. Branches to labels get 4-byte placeholders that are patched once the whole body and
 * its epilogue are emitted.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Translator.IR;
using Win16_Runtime;

namespace Translator.CodeGen;

/// <summary>
/// Holds per-run buffers as instance state, so one generator can be reused for successive Generate
/// calls (each call clears them) but must not run two at once.
/// </summary>
public sealed class Win16BodyCodeGenerator
{
    /// <summary>
    /// Function being lowered; Address reads its arguments and entry distance, and Fail reports its
    /// name.
    /// </summary>
    private IrFunction _function=null!;
    /// <summary>
    /// Instruction currently being lowered, used by Width, ImmediateValue and the error and branch
    /// records.
    /// </summary>
    private IrInstruction _instruction=null!;
    private readonly List<byte> _code=new();
    /// <summary>
    /// Each entry marks the offset of a zero rel32 field after an E8 call, to be bound to a runtime
    /// symbol by whatever links the artifact.
    /// </summary>
    private readonly List<MachineCodeRelocation> _relocations=new();
    /// <summary>
    /// Pending rel32 fields: Offset is where the 4 zero bytes start, and Label must be in _labels
    /// by the end of Generate.
    /// </summary>
    private readonly List<(int Offset,string Label,IrInstruction Instruction)> _branches=new();
    /// <summary>
    /// Label name to byte offset in _code, holding both source labels and generated ones such as
    /// approved-target and fault labels.
    /// </summary>
    private readonly Dictionary<string,int> _labels=new(StringComparer.Ordinal);
    /// <summary>
    /// Default symbol-to-number bindings, used when Generate is given no symbol table; Read treats
    /// a bound symbol as an immediate and Address adds it as a displacement.
    /// </summary>
    private static readonly IReadOnlyDictionary<string,int> _fields=new Dictionary<string,int>(StringComparer.Ordinal)
    {
        ["GameStatePtr"]=0x1680,["MonsterListLen"]=0x0928,["MonsterListPtr+FarPtr.Off"]=0x092E,["MonsterListPtr+FarPtr.Seg"]=0x0930,
        ["Monster.x"]=1,["Monster.y"]=3,["Monster_size"]=0x0B
    };
    /// <summary>
    /// Active bindings for this run: the caller's table, or _fields when the caller passes null.
    /// </summary>
    private IReadOnlyDictionary<string,int> _bindings=_fields;
    /// <summary>
    /// Host prologue: saves r12 and r13, reserves 0x38 bytes, and keeps the context pointer (RCX)
    /// in r12 and the state pointer (RDX) in r13 for the whole body. With the two pushes, 0x38
    /// leaves RSP 16-byte aligned for calls. It also keeps the slots at [rsp+0x20] to [rsp+0x33]
    /// above the 32-byte Windows shadow area, so callees do not overwrite them. Each access returns
    /// a new array.
    /// </summary>
    public static byte[] EntryPrologue=>new byte[]{0x41,0x54,0x41,0x55,0x48,0x83,0xEC,0x38,0x49,0x89,0xCC,0x49,0x89,0xD5};
    /// <summary>
    /// targets maps source function names to their original segment:offset, which the runtime uses
    /// to find translated code. module is used only to resolve imported CALL targets.
    /// </summary>
    public MachineCodeArtifact Generate(IrFunction input,X64Abi abi=X64Abi.Windows,IReadOnlyDictionary<string,int>? symbols=null,
        IrModule? module=null,IReadOnlyDictionary<string,Win16CodeAddress>? targets=null)
    {
        // The emitted code passes arguments in RCX, RDX, R8 and R9 and relies on shadow space, so
        // other ABIs are rejected here and not adapted.
        if(abi!=X64Abi.Windows)throw new NotSupportedException("Win16 bodies use the Windows AMD64 ABI; use NativeWin16Body for host ABI adaptation.");
        _function=input;
        // Resets all per-run state before emitting, so labels and relocations from an earlier run
        // cannot leak into this one.
        _bindings=symbols??_fields;
        _code.Clear();
        _relocations.Clear();
        _labels.Clear();
        _branches.Clear();
        // Gives Fail an instruction to report even for checks made before the loop or for an empty
        // function.
        _instruction=input.Instructions.FirstOrDefault()??new IrInstruction("NOP",[],input.Start??new SourceLocation("<assembly>",0),"");
        var entryDistance=input.EntryDistance;
        if(entryDistance is not(CallDistance.Near or CallDistance.Far))
            Fail("function entry must declare near or far distance");
        if(input.Arguments==null)
            Fail("argument metadata is required; parse the %arg declarations before lowering");
        // Every body begins with the same host prologue, and both exit paths below undo it with
        // the matching add rsp/pop/pop/ret sequence.
        Emit(EntryPrologue);
        // Without an explicit frame, the standard 16-bit frame is built in guest state: optionally
        // AX = DS, then BP is incremented and pushed, BP = SP, and DS is pushed. Address relies on
        // this layout when it finds arguments from BP.
        if(!input.ExplicitFrame)
        {
            if(input.SavesDataSegment)
            {
                LoadRegister(X86Register.DS);
                StoreRegister(X86Register.AX);
            }
            // RestoreFlags first so the host INC starts from the guest flags; mask 0x8D4 then
            // saves OF, SF, ZF, AF and PF but keeps the guest CF, as x86 INC does.
            LoadRegister(X86Register.BP);
            RestoreFlags();
            Emit(0x66,0xFF,0xC0);
            SaveFlags(0x8D4);
            StoreRegister(X86Register.BP);
            // Push writes the value in EAX, which still holds the incremented BP here.
            Push();
            LoadRegister(X86Register.SP);
            StoreRegister(X86Register.BP);
            LoadRegister(X86Register.DS);
            Push();
        }
        // Lowers instructions in source order, so every label offset is the byte position of its
        // instruction's first emitted code.
        foreach(var instruction in input.Instructions)
        {
            _instruction=instruction;
            // A memory operand with no width is accepted only when a register operand supplies the
            // width, or for the listed operations whose width comes from elsewhere.
            if(instruction.Operands.Any(o=>o.Memory is{Width:null})&&instruction.Operation is not("POP" or "MUL" or "LEA" or "LES" or "LDS"
                or "PUSH" or "IMUL" or "CALL")&&!instruction.Operands.Any(o=>o.Kind=="Register"))
                Fail("memory operand width is ambiguous; specify word explicitly");
            // REP-style prefixes are passed to the runtime only for the string case below; any
            // other prefixed instruction is rejected.
            if(instruction.Prefix!=RepeatPrefix.None&&instruction.Operation is not("LODSB" or "LODSW" or "MOVSB" or "MOVSW"
                or "STOSB" or "STOSW" or "CMPSB" or "CMPSW" or "SCASB"))
                Fail($"prefix {instruction.Prefix} requires a supported string instruction");
            switch(instruction.Operation.ToUpperInvariant())
            {
                case "LABEL":
                    // A label emits no code; it only records the current offset. A second
                    // definition of the same name fails instead of overwriting.
                    if(!_labels.TryAdd(instruction.Operands.Single().Text,_code.Count))Fail("duplicate label");break;
                case "FAULT":
                    // Hands control to the runtime fault handler and leaves the body with a result
                    // of 0.
                    Require(0);EmitDispatchFault();break;
                case "NOP":
                    Require(0);Emit(0x90);break;
                case "MOV":
                    // The source is read before the destination is written, because Write with a
                    // memory destination clobbers EAX while it computes the address.
                    Require(2);ValidateBinaryForm();Read(instruction.Operands[1]);Write(instruction.Operands[0]);break;
                case "LEA":
                    Require(2);
                    if(instruction.Operands[0].Kind!="Register"||instruction.Operands[0].Width!=RegisterWidth.Word||
                        instruction.Operands[1].Memory==null)Fail("LEA requires a word register and memory address");
                    // Address leaves the 16-bit effective offset in R8D; it is moved into EAX so
                    // Write stores only the offset and the segment is discarded.
                    Address(instruction.Operands[1].Memory!);Emit(0x44,0x89,0xC0);Write(instruction.Operands[0]);break;
                case "LDS" or "LES":
                    Require(2);
                    if(instruction.Operands[0].Kind!="Register"||instruction.Operands[0].Width!=RegisterWidth.Word||instruction.Operands[1].Memory==null)
                        Fail("LDS/LES requires a word register and far-pointer memory operand");
                    // The 32-bit far pointer is parked at [rsp+0x20], its low word goes to the
                    // register, and then its high word goes to DS or ES.
                    Address(instruction.Operands[1].Memory!);Call("__win16_read_dword");Emit(0x89,0x44,0x24,0x20);
                    Write(instruction.Operands[0]);Emit(0x8B,0x44,0x24,0x20,0xC1,0xE8,0x10);
                    StoreRegister(instruction.Operation=="LDS"?X86Register.DS:X86Register.ES);break;
                case "CLD" or "STD":
                    // Sets or clears bit 0x400 (the direction flag) in the saved flags word; -1025
                    // is ~0x400.
                    Require(0);LoadFlags();Emit(0x41,0x81,instruction.Operation=="CLD"?(byte)0xE3:(byte)0xCB);
                    Int(instruction.Operation=="CLD"?-1025:1024);StoreFlags();break;
                case "LODSB" or "LODSW" or "MOVSB" or "MOVSW" or "STOSB" or "STOSW" or "SCASB" or "CMPSB" or "CMPSW":
                    // The runtime gets context, state, an operation index in R8D and the prefix
                    // value in R9D.
                    Require(0);EmitContext();Emit(0x41,0xB8);
                    // The index is the position in this list, for example MOVSW gives 3, so the
                    // order must match what the `__win16_string` runtime expects.
                    Int(Array.IndexOf(new[]{"LODSB","LODSW","MOVSB","MOVSW","STOSB","STOSW","SCASB","CMPSB","CMPSW"},instruction.Operation));
                    Emit(0x41,0xB9);Int((int)instruction.Prefix);Call("__win16_string");break;
                case "FLOW":
                    Require(1);
                    if(instruction.ControlEffect is not {} flowEffect||!Enum.IsDefined(flowEffect))Fail("invalid whole-program control effect");
                    // The target value is loaded into EAX; for near effects, CS is put in the high
                    // word so the runtime always gets a segment:offset pair.
                    Read(instruction.Operands[0]);
                    if(instruction.ControlEffect is NativeControlEffect.NearJump or NativeControlEffect.NearCall&&
                        instruction.CallDistance==CallDistance.Near)LoadRegisterToHighCs();
                    // Before the transfer, the value is checked against each approved target. Near
                    // targets compare only AX, far targets compare the full segment<<16|offset,
                    // and no match falls through to a dispatch fault.
                    if(instruction.IndirectTransfer is {} flowTransfer)
                    {
                        // The current code offset makes this label name unique inside the body.
                        var approved="__flow_approved_"+_code.Count;
                        foreach(var flowTarget in flowTransfer.Targets)
                        {
                            if(flowTarget.Function==null||targets==null||
                                !targets.TryGetValue(flowTarget.Function,out _))Fail("whole-program target set has no original-address binding");
                            var flowNative=targets[flowTarget.Function];
                            if(flowTransfer.Distance==CallDistance.Near)Emit(0x66,0x3D,(byte)flowNative.Offset,(byte)(flowNative.Offset>>8));
                            else{Emit(0x3D);Int((int)((uint)flowNative.Segment<<16|flowNative.Offset));}
                            Emit(0x0F,0x84);Branch(approved);
                        }
                        EmitDispatchFault();_labels.Add(approved,_code.Count);
                    }
                    // For calls, the address of the next source instruction (offset plus size) is
                    // stored in the state as the return IP before the runtime takes over.
                    if(instruction.ControlEffect is NativeControlEffect.NearCall or NativeControlEffect.FarCall)
                    {
                        if(instruction.BinarySource is {} flowSource&&instruction.Size is {} flowSize)
                        {
                            ushort ip=(ushort)(flowSource.Offset+flowSize);
                            Emit(0x66,0x41,0xC7,0x45,0x10,(byte)ip,(byte)(ip>>8));
                        }
                    }
                    // The runtime gets the target in R8D and the control effect number in R9D. The
                    // body then returns 0 through the shared exit.
                    Emit(0x41,0x89,0xC0);EmitContext();Emit(0x41,0xB9);Int((int)instruction.ControlEffect!.Value);
                    Call("__win16_flow_transfer");Emit(0x31,0xC0,0xE9);
                    Branch("__native_binary_return");break;
                case "INT":
                    Require(1);
                    // The vector must be an immediate from 0 to 255.
                    if(instruction.Operands[0].Kind!="Immediate"||instruction.Operands[0].ImmediateValue is not (>=0 and <=255))
                        Fail("INT requires an original byte vector");
                    if(instruction.BinarySource is {} intSource&&instruction.Size is {} intSize)
                    {
                        // Stores the IP after the INT instruction before calling the runtime, as
                        // calls do.
                        ushort interruptIp=(ushort)(intSource.Offset+intSize);
                        Emit(0x66,0x41,0xC7,0x45,0x10,(byte)interruptIp,(byte)(interruptIp>>8));
                    }
                    EmitContext();Emit(0x41,0xB8);Int((int)instruction.Operands[0].ImmediateValue!.Value);
                    // `__win16_interrupt` is called with context, state, the vector and 0.
                    Emit(0x45,0x31,0xC9);Call("__win16_interrupt");
                    // A zero result from the runtime branches to the abort stub, which leaves the
                    // body with 0; any other result continues with the next instruction.
                    Emit(0x66,0x85,0xC0,0x0F,0x84);Branch("__native_interrupt_abort");break;
                case "JMP":
                    Require(1);Emit(0xE9);Branch(instruction.Operands[0].Text);break;
                case "CALL":
                    Require(1);
                    // Only explicit frames record a return IP here; the instruction size must be
                    // present whenever a binary source is present.
                    if(input.ExplicitFrame&&instruction.BinarySource is {} callSource)
                    {
                        ushort explicitIp=(ushort)(callSource.Offset+instruction.Size!.Value);
                        Emit(0x66,0x41,0xC7,0x45,0x10,(byte)explicitIp,(byte)(explicitIp>>8));
                    }
                    // Handles indirect calls: a segment:offset register pair, a memory pointer, or
                    // a word register. A plain symbol without a colon is a direct call and is
                    // handled below.
                    if(instruction.Operands[0].Kind!="Symbol"||instruction.Operands[0].Text.Contains(':'))
                    {
                        var operand=instruction.Operands[0];
                        if(operand.Text.Contains(':')&&operand.Kind=="Symbol")
                        {
                            var parts=operand.Text.Split(':');
                            if(parts.Length!=2||!Enum.TryParse<X86Register>(parts[0],true,out _)||
                                !Enum.TryParse<X86Register>(parts[1],true,out _))Fail("far register pair must be segment:offset registers");
                            // Builds EAX = segment<<16 | offset, using [rsp+0x20] to keep the
                            // shifted segment while the offset register is loaded.
                            LoadRegister(Enum.Parse<X86Register>(parts[0],true));Emit(0xC1,0xE0,0x10,0x89,0x44,0x24,0x20);
                            LoadRegister(Enum.Parse<X86Register>(parts[1],true));Emit(0x0B,0x44,0x24,0x20);
                        }
                        else if(operand.Memory!=null){Address(operand.Memory);Call(instruction.CallDistance==CallDistance.Far?
                            "__win16_read_dword":"__win16_read_word");}
                        else
                        {
                            // A single register holds only 16 bits, so a far target needs an
                            // explicit pair.
                            if(instruction.CallDistance==CallDistance.Far)
                                Fail("far indirect register calls require an explicit segment:offset pair");
                            if(operand.Width!=RegisterWidth.Word)Fail("near indirect calls require word offsets");
                            Read(operand);
                        }
                        // Restricts the computed target to the verified set, comparing the full 32
                        // bits (just the offset for near calls) before any call is made; no match
                        // ends in a dispatch fault.
                        if(instruction.IndirectTransfer is {} transfer)
                        {
                            var approved="__call_approved_"+_code.Count;
                            foreach(var target in transfer.Targets)
                            {
                                if(targets==null||target.Function==null||!targets.TryGetValue(target.Function,out _))
                                    Fail("approved indirect call lacks native binding");
                                var translated=targets[target.Function];
                                Emit(0x3D);
                                Int((int)(instruction.CallDistance==CallDistance.Far?
                                    ((uint)translated.Segment<<16)|translated.Offset:translated.Offset));
                                Emit(0x0F,0x84);Branch(approved);
                            }
                            EmitDispatchFault();_labels.Add(approved,_code.Count);
                        }
                        EmitTargetCall(instruction.CallDistance); break;
                    }
                    // A direct call to a function with a known original address passes
                    // segment:offset, so EmitTargetCall skips merging in the current CS.
                    if(targets!=null&&targets.TryGetValue(instruction.Operands[0].Text,out var translatedTarget))
                    {
                        Emit(0xB8);Int((translatedTarget.Segment<<16)|translatedTarget.Offset);
                        EmitTargetCall(instruction.CallDistance,true);
                        break;
                    }
                    // Calls that are not local go through the import resolver. Only supported
                    // imported APIs reached by a far call are lowered, to a service call by
                    // numeric id.
                    var importResolution=Win16ImportResolver.Resolve(instruction.Operands[0].Text,module);
                    if(importResolution.Kind!=Win16CallTargetKind.Imported||importResolution.Api?.Supported!=true)
                        Fail($"CALL target '{instruction.Operands[0].Text}' is {importResolution.Kind}: {importResolution.Diagnostic}; implement call linkage or register an API binding");
                    if(instruction.CallDistance!=CallDistance.Far)Fail("imported procedures require a far call");
                    EmitContext();Emit(0x41,0xB8);Int(importResolution.Api!.ServiceId);
                    Call("__win16_call_service");break;
                case "PUSH":
                    Require(1);if(instruction.Operands[0].Kind=="Register"&&instruction.Operands[0].Width==RegisterWidth.Byte)
                        Fail("x86 cannot PUSH a byte register");
                    Read(instruction.Operands[0]);
                    // A dword push writes the high word first and the low word second, so the low
                    // word ends up at the lower stack address, as a little-endian dword in memory.
                    if(Width(instruction.Operands[0])==RegisterWidth.Dword)
                    { Emit(0x89,0x44,0x24,0x30,0xC1,0xE8,0x10);Push();Emit(0x8B,0x44,0x24,0x30); }
                    Push();break;
                case "POP":
                    Require(1);if(instruction.Operands[0].Width==RegisterWidth.Byte)Fail("x86 cannot POP a byte operand");
                    Pop();
                    // The reverse of PUSH: the first pop is the low word, which is parked at
                    // [rsp+0x30] while the high word is popped and shifted into place.
                    if(Width(instruction.Operands[0])==RegisterWidth.Dword)
                    { Emit(0x89,0x44,0x24,0x30);Pop();Emit(0xC1,0xE0,0x10,0x0B,0x44,0x24,0x30); }
                    Write(instruction.Operands[0]);break;
                case "RET" or "RETF" or "RETN":
                    // Returns are lowered only when the function owns an explicit frame, because
                    // the implicit frame has its own epilogue after the loop.
                    if(!input.ExplicitFrame)Fail("explicit returns require an explicit binary frame");
                    // RETF must match a far entry and RET/RETN a near entry.
                    if((instruction.Operation=="RETF"?CallDistance.Far:CallDistance.Near)!=input.EntryDistance)
                        Fail("return distance disagrees with the registered function entry");
                    // The return cleanup byte count, 0 by default, becomes the body's 16-bit
                    // result at the shared exit.
                    Emit(0xB8);Int(instruction.ReturnCleanup??0);Emit(0xE9);
                    Branch("__native_binary_return");break;
                case "DYNAMICJMP":
                    Require(1);
                    if(instruction.CallDistance is not(CallDistance.Near or CallDistance.Far))
                        Fail("indirect jump requires near/far distance");
                    // A memory operand is read as a word for near or a dword for far; otherwise
                    // only a near word register is accepted.
                    if(instruction.Operands[0].Memory is {} jumpPointer)
                    {
                        Address(jumpPointer);Call(instruction.CallDistance==CallDistance.Far?
                            "__win16_read_dword":"__win16_read_word");
                    }
                    else
                    {
                        if(instruction.CallDistance!=CallDistance.Near||instruction.Operands[0].Kind!="Register"||
                            instruction.Operands[0].Width!=RegisterWidth.Word)
                            Fail("near indirect jump requires a word register or pointer memory");
                        Read(instruction.Operands[0]);
                    }
                    if(instruction.CallDistance==CallDistance.Near)LoadRegisterToHighCs();
                    // Whatever `__win16_tail_target` returns in EAX becomes the body's result,
                    // since nothing clears EAX before the jump to the exit.
                    Emit(0x41,0x89,0xC0);EmitContext();Emit(0x41,0xB9);Int(instruction.CallDistance==CallDistance.Far?1:0);
                    Call("__win16_tail_target");Emit(0xE9);Branch("__native_binary_return");
                    break;
                case "DISPATCH":
                    Require(1);
                    // A local dispatch jumps straight to labels inside this body, so every target
                    // needs a label and the set must be near and non-empty.
                    if(instruction.IndirectTransfer is not{Targets.Count:>0}||instruction.IndirectTransfer.Distance!=CallDistance.Near||
                        instruction.IndirectTransfer.Targets.Any(t=>t.Label==null))
                        Fail("local dispatch requires a verified nonempty near target set");
                    var dispatch=instruction.IndirectTransfer;
                    var dispatchFault="__dispatch_fault_"+_code.Count;
                    if(dispatch.TableEntries is {} entries)
                    {
                        // With a known jump table of N word entries, BX must be even and below 2N,
                        // checked unsigned. For example, 4 entries allow BX = 0, 2, 4 or 6;
                        // anything else jumps to the fault path.
                        LoadRegister(X86Register.BX);Emit(0xA9);Int(1);Emit(0x0F,0x85);Branch(dispatchFault);
                        Emit(0x3D);Int(entries*2);Emit(0x0F,0x83);Branch(dispatchFault);
                    }
                    Read(instruction.Operands[0]);
                    // Each verified target offset is compared with the operand value and jumps to
                    // its local label; a value that matches none falls into the fault label below.
                    foreach(var target in dispatch.Targets){Emit(0x3D);Int(target.Offset);Emit(0x0F,0x84);Branch(target.Label!);}
                    _labels.Add(dispatchFault,_code.Count);
                    EmitDispatchFault();
                    break;
                case "TAIL":
                    Require(1);
                    // Only a single verified target is accepted, and it must have a native
                    // binding.
                    if(instruction.IndirectTransfer is not{Targets.Count:1})Fail("tail transfer requires one verified translated target");
                    var tailName=instruction.IndirectTransfer.Targets[0].Function!;
                    if(targets==null||!targets.ContainsKey(tailName))Fail("tail transfer lacks native binding");
                    var tailRuntimeTarget=targets[tailName];
                    // For a memory pointer, the stored value must equal the bound target before
                    // the transfer. For other operands the operand is not evaluated, and the bound
                    // target is used directly.
                    if(instruction.Operands[0].Memory is {} tailPointer)
                    {
                        Address(tailPointer);Call(instruction.CallDistance==CallDistance.Far?
                            "__win16_read_dword":"__win16_read_word");
                        var tailApproved="__tail_approved_"+_code.Count;
                        Emit(0x3D);Int(instruction.CallDistance==CallDistance.Far?
                            (int)((uint)tailRuntimeTarget.Segment<<16|tailRuntimeTarget.Offset):tailRuntimeTarget.Offset);
                        Emit(0x0F,0x84);Branch(tailApproved);EmitDispatchFault();_labels.Add(tailApproved,_code.Count);
                    }
                    // The transfer always passes the bound target's segment:offset, not the value
                    // read from memory.
                    Emit(0x41,0xB8);Int((tailRuntimeTarget.Segment<<16)|tailRuntimeTarget.Offset);
                    EmitContext();Emit(0x41,0xB9);Int(instruction.CallDistance==CallDistance.Far?1:0);
                    Call("__win16_tail_target");Emit(0xE9);Branch("__native_binary_return");
                    break;
                case "LOOP" or "JCXZ":
                    // LOOP decrements CX and stores it back. No SaveFlags is emitted, because LOOP
                    // and JCXZ leave the guest flags unchanged.
                    Require(1);LoadRegister(X86Register.CX);if(instruction.Operation=="LOOP"){Emit(0x66,0xFF,0xC8);StoreRegister(X86Register.CX);}
                    // LOOP jumps while the new CX is non-zero; JCXZ jumps when CX is zero.
                    Emit(0x66,0x85,0xC0,0x0F,instruction.Operation=="LOOP"?(byte)0x85:(byte)0x84);Branch(instruction.Operands[0].Text);break;
                case "ADD" or "ADC" or "SUB" or "SBB" or "CMP" or "AND" or "OR" or "XOR" or "TEST":
                    Binary(instruction.Operation.ToUpperInvariant());break;
                case "INC" or "DEC" or "NOT" or "NEG":
                    // Restoring the guest flags first lets the host operation start from the guest
                    // carry state. The byte form uses FE/F6 and word and dword use FF/F7.
                    Require(1);Read(instruction.Operands[0]);RestoreFlags();PrefixWidth(Width(instruction.Operands[0]));
                    Emit(instruction.Operation is "INC" or "DEC"
                        ?(Width(instruction.Operands[0])==RegisterWidth.Byte?(byte)0xFE:(byte)0xFF)
                        :(Width(instruction.Operands[0])==RegisterWidth.Byte?(byte)0xF6:(byte)0xF7));
                    // Selects the ModRM reg field that picks INC, DEC, NEG or NOT with EAX as the
                    // operand.
                    Emit(instruction.Operation switch{"INC"=>(byte)0xC0,"DEC"=>0xC8,"NEG"=>0xD8,_=>0xD0});
                    // NOT changes no flags, so nothing is saved; INC and DEC leave CF out of the
                    // mask.
                    if(instruction.Operation!="NOT")SaveFlags(instruction.Operation is "INC" or "DEC"?0x8D4:0x8D5);
                    Write(instruction.Operands[0]);break;
                case "MUL" or "IMUL":
                    Require(1);if(instruction.Operands[0].Kind is not("Register" or "Memory"))
                        Fail("one-operand multiplication requires a register or memory operand");
                    // The multiplier is moved to ECX, and the implicit multiplicand AL, AX or EAX
                    // is loaded into EAX, before the host MUL or IMUL ECX.
                    var multiplicandWidth=Width(instruction.Operands[0]);Read(instruction.Operands[0]);Emit(0x89,0xC1);
                    LoadRegister(multiplicandWidth==RegisterWidth.Dword?X86Register.EAX:multiplicandWidth==RegisterWidth.Byte?X86Register.AL:X86Register.AX);RestoreFlags();PrefixWidth(multiplicandWidth);
                    Emit(multiplicandWidth==RegisterWidth.Byte?(byte)0xF6:(byte)0xF7,instruction.Operation=="MUL"?(byte)0xE1:(byte)0xE9);
                    // A byte multiply leaves its whole 16-bit product in AX, so DX is not touched;
                    // only OF and CF (mask 0x801) are saved.
                    if(multiplicandWidth==RegisterWidth.Byte)
                    {
                        Emit(0x89,0x54,0x24,0x24);
                        SaveFlags(0x801);
                        StoreRegister(X86Register.AX);break;
                    }
                    // The high half in EDX is parked at [rsp+0x24] because StoreRegister stores
                    // only from EAX; it is then reloaded and stored to DX or EDX.
                    Emit(0x89,0x54,0x24,0x24);SaveFlags(0x801);
                    StoreRegister(multiplicandWidth==RegisterWidth.Dword?X86Register.EAX:X86Register.AX);
                    Emit(0x8B,0x44,0x24,0x24);StoreRegister(multiplicandWidth==RegisterWidth.Dword?X86Register.EDX:X86Register.DX);break;
                case "SHL" or "SHR" or "SAR" or "RCL" or "RCR":
                    // The count is parked, the destination is read into EAX, and the count moves
                    // to ECX for the host shift. Flags are restored first so RCL and RCR rotate
                    // through the guest carry.
                    Require(2);ReadShiftCount(instruction.Operands[1]);Emit(0x89,0x44,0x24,0x20);Read(instruction.Operands[0]);Emit(0x8B,0x4C,0x24,0x20);RestoreFlags();PrefixWidth(Width(instruction.Operands[0]));
                    Emit(Width(instruction.Operands[0])==RegisterWidth.Byte?(byte)0xD2:(byte)0xD3,instruction.Operation switch{"SHL"=>(byte)0xE0,"SHR"=>0xE8,"SAR"=>0xF8,"RCR"=>0xD8,_=>0xD0});
                    SaveShiftFlags(instruction.Operation is "RCL" or "RCR");Write(instruction.Operands[0]);break;
                // Bit 0 of the saved flags is CF; -2 is ~1.
                case "CLC" or "STC":Require(0);LoadFlags();Emit(0x41,0x81,instruction.Operation=="CLC"?(byte)0xE3:(byte)0xCB);Int(instruction.Operation=="CLC"?-2:1);StoreFlags();break;
                // Toggles CF in the saved flags with an XOR by 1.
                case "CMC":Require(0);LoadFlags();Emit(0x41,0x83,0xF3,0x01);StoreFlags();break;
                case "XCHG":Require(2);ValidateBinaryForm();if(instruction.Operands.Any(o=>o.Kind is not("Register" or "Memory")))
                    Fail("XCHG requires two writable operands");Read(instruction.Operands[1]);Emit(0x89,0x44,0x24,0x20);
                    // Both original values are parked ([rsp+0x20] = second, [rsp+0x24] = first)
                    // before either write, because a memory write clobbers EAX.
                    Read(instruction.Operands[0]);Emit(0x89,0x44,0x24,0x24);
                    if(instruction.Operands[0].Memory is {} exchangeMemory)
                    {
                        Emit(0x8B,0x44,0x24,0x20);Write(instruction.Operands[0]);
                        Emit(0x8B,0x44,0x24,0x24);Write(instruction.Operands[1]);
                    }
                    else
                    {
                        // For a register first operand, EAX still holds its value, so it is
                        // written to the second operand first without a reload.
                        Write(instruction.Operands[1]);Emit(0x8B,0x44,0x24,0x20);Write(instruction.Operands[0]);
                    }break;
                // Sign-extends AX into DX using the host CWD and copying EDX to EAX for the store.
                case "CWD":Require(0);LoadRegister(X86Register.AX);Emit(0x66,0x99,0x89,0xD0);StoreRegister(X86Register.DX);break;
                case "DIV" or "IDIV":
                    Require(1);if(instruction.Operands[0].Kind is not("Register" or "Memory"))Fail("division requires a register or memory divisor");Read(instruction.Operands[0]);Emit(0x41,0x89,0xC0);
                    // R9D carries the operand width in its low bits plus 256 for a signed divide;
                    // the runtime does the division.
                    EmitContext();Emit(0x41,0xB9);Int((int)Width(instruction.Operands[0])|(instruction.Operation=="IDIV"?256:0));
                    Call("__win16_divide");break;
                default:
                    // Any operation not matched above is lowered only as a conditional branch on
                    // the restored guest flags.
                    if(instruction.Condition!=BranchCondition.None)
                    {
                        Require(1);RestoreFlags();Emit(0x0F,ConditionCode(instruction.Condition));Branch(instruction.Operands[0].Text);
                    }
                    else Fail("no AMD64 lowering is registered for this instruction form");
                    break;
            }
        }
        if(input.ExplicitFrame)
        {
            // In explicit frames, control that falls off the end hits a trap instruction. The
            // shared exit label used by RET and the transfer paths is bound right after it.
            Emit(0x0F,0x0B);
            _labels.Add("__native_binary_return",_code.Count);
        }
        else
        {
            // Implicit epilogue: SP = BP-2, then DS and the saved BP are popped, BP is decremented
            // (CF kept as DEC does), and the result is set to the cleanup byte count.
            LoadRegister(X86Register.BP);Emit(0x66,0x83,0xE8,0x02);
            // Only the Far variant also writes BP-2 back to BP, saving the flags of the
            // subtraction.
            if(input.Variant==FunctionVariant.Far){SaveFlags(0x8D5);StoreRegister(X86Register.BP);}
            StoreRegister(X86Register.SP);Pop();StoreRegister(X86Register.DS);Pop();RestoreFlags();Emit(0x66,0xFF,0xC8);SaveFlags(0x8D4);
            // When CleanupBytes is not given, each argument counts as its width in bytes with a
            // minimum of 2; for example a word argument and a dword argument give 2 + 4 = 6.
            StoreRegister(X86Register.BP);Emit(0xB8);Int(input.CleanupBytes??input.Arguments.Sum(a=>Math.Max(2,(int)a.Width/8)));
        }Emit(0x48,0x83,0xC4,0x38,0x41,0x5D,0x41,0x5C,0xC3);
        // The interrupt abort stub is emitted only if some INT branched to it, and returns 0
        // through the same host epilogue.
        if(_branches.Any(b=>b.Label=="__native_interrupt_abort"))
        { _labels.Add("__native_interrupt_abort",_code.Count);Emit(0x31,0xC0,0x48,0x83,0xC4,0x38,0x41,0x5D,0x41,0x5C,0xC3); }
        // The patching runs after all code is emitted, so forward and backward labels resolve
        // alike; an unknown label fails the whole function.
        foreach(var branch in _branches)
        {
            if(!_labels.TryGetValue(branch.Label,out var target))throw new UnsupportedInstructionException(_function.Name,branch.Instruction,$"unresolved branch target '{branch.Label}'");
            // rel32 is measured from the end of the 4-byte field. For example, a field at offset
            // 100 and a label at 150 gives 150 - 100 - 4 = 46.
            BinaryPrimitives.WriteInt32LittleEndian(CollectionsMarshal.AsSpan(_code).Slice(branch.Offset,4),target-branch.Offset-4);
        }
        // Native label offsets are copied into the artifact only when the function asks for them.
        return new MachineCodeArtifact(_code.ToArray(),"AMD64",abi,"uint16 body(context*, MachineState*) [state ABI v2: 44 bytes]",_relocations.ToArray())
        {NativeLabels=input.CaptureNativeLabels?new Dictionary<string,int>(_labels,StringComparer.Ordinal):null};
    }

    /// <summary>
    /// Checks shared by MOV, XCHG and the arithmetic group: the destination must be writable,
    /// register and memory widths must agree, and at most one operand may be memory.
    /// </summary>
    private void ValidateBinaryForm()
    {
        if(_instruction.Operands[0].Kind is not("Register" or "Memory"))
            Fail("destination must be a register or memory operand");
        // Immediates are ignored here; their range is checked later against the destination width
        // in ImmediateValue.
        if(_instruction.Operands.Where(o=>o.Kind is "Register" or "Memory").Select(Width).Distinct().Count()>1)
            Fail("binary operand widths do not match");
        if(_instruction.Operands.All(o=>o.Memory!=null))
            Fail("memory-to-memory binary instruction forms are not valid 8086 instructions");
    }
    /// <summary>
    /// The source goes to EDX by way of [rsp+0x20] and the destination to EAX. The host op EAX, EDX
    /// then runs on the restored guest flags, so ADC and SBB use the guest carry.
    /// </summary>
    private void Binary(string op)
    {
        Require(2);ValidateBinaryForm();Read(_instruction.Operands[1]);Emit(0x89,0x44,0x24,0x20);Read(_instruction.Operands[0]);Emit(0x8B,0x54,0x24,0x20);RestoreFlags();var width=Width(_instruction.Operands[0]);PrefixWidth(width);
        // These are the word/dword register forms; the byte form of each is one less, for example
        // ADD 0x01 becomes 0x00 and TEST 0x85 becomes 0x84.
        byte opcode=op switch{"ADD"=>1,"ADC"=>0x11,"SUB"=>0x29,"SBB"=>0x19,"CMP"=>0x39,"AND"=>0x21,"OR"=>9,"XOR"=>0x31,_=>0x85};
        // AND, OR, XOR and TEST also clear AF in the saved flags. CMP and TEST only update flags
        // and never write the destination.
        Emit(width==RegisterWidth.Byte?(byte)(opcode-1):opcode,0xD0);SaveFlags(0x8D5,op is "AND" or "OR" or "XOR" or "TEST");if(op is not("CMP" or "TEST"))Write(_instruction.Operands[0]);
    }
    /// <summary>
    /// Leaves the operand value in EAX: registers from state, immediates and bound symbols as
    /// constants, and anything else through a width-sized runtime memory read.
    /// </summary>
    private void Read(IrOperand operand)
    {
        if(operand.Kind=="Register"){LoadRegister(Register(operand));return;}
        if(operand.Kind=="Immediate"){Emit(0xB8);Int(ImmediateValue(operand,operand.ImmediateValue??ParseImmediate(operand.Text)));return;}
        // A symbol found in the bindings is loaded as a constant value, not as a memory access.
        if(operand.Kind=="Symbol"&&_bindings.TryGetValue(operand.Text,out var value)){Emit(0xB8);Int(ImmediateValue(operand,value));return;}
        if(operand.Memory==null)Fail($"unresolved operand '{operand.Text}'");
        Address(operand.Memory!);Call(ReadSymbol(Width(operand)));
    }
    /// <summary>
    /// Stores EAX to a register field, or to memory through a width-sized runtime write.
    /// </summary>
    private void Write(IrOperand operand)
    {
        if(operand.Kind=="Register"){StoreRegister(Register(operand));return;}
        if(operand.Memory==null){Fail("destination must be a register or resolved memory reference");return;}
        // The value is parked at [rsp+0x28] because Address overwrites EAX, and is then reloaded
        // into R9D as the write argument.
        Emit(0x89,0x44,0x24,0x28);Address(operand.Memory);Emit(0x44,0x8B,0x4C,0x24,0x28);Call(WriteSymbol(Width(operand)));
    }
    /// <summary>
    /// Sets up runtime memory arguments: RCX = context, EDX = segment value, R8D = 16-bit offset
    /// (zero-extended from the displacement plus base and index).
    /// </summary>
    private void Address(MemoryReference memory)
    {
        if(!EffectiveAddress.IsLegal8086Addressing(memory.Base,memory.Index))
            Fail("illegal 8086 effective-address registers");
        int displacement=memory.Displacement;
        // Matches an argument either by exact name or as name+field, for example an argument "p"
        // and the symbol "p+x" with field "x".
        var argument=_function.Arguments.FirstOrDefault(a=>a.Name==memory.Symbol||memory.Symbol?.StartsWith(a.Name+"+",StringComparison.Ordinal)==true);
        X86Register? @base=memory.Base,index=memory.Index;string? segment=memory.Segment;
        if(argument!=null)
        {
            // Argument references are always addressed as SS:[BP + offset], so explicit registers
            // or overrides cannot be combined with them.
            if(@base!=null||index!=null||segment!=null)
                Fail("argument references cannot include explicit base/index or segment overrides");
            @base=X86Register.BP;segment="SS";
            if(memory.Symbol!=argument.Name)
            {
                // The part after "name+" is looked up in the bindings as a field displacement.
                string field=memory.Symbol![(argument.Name.Length+1)..];
                if(!_bindings.TryGetValue(field,out var argumentDisplacement))Fail($"unresolved argument field {field}");
                displacement+=argumentDisplacement;
            }
            // Skips the saved BP and the return address: 2 + 4 = 6 bytes for far entries and 2 + 2
            // = 4 for near ones.
            displacement+=argument.Offset+(_function.EntryDistance==CallDistance.Far?6:4);
        }
        else if(memory.Symbol!=null)
        {
            if(!_bindings.TryGetValue(memory.Symbol,out var symbolOffset))Fail($"unresolved memory symbol '{memory.Symbol}'");
            displacement+=symbolOffset;
        }
        // The sum is built in R8D using 16-bit additions, so it wraps at 64K as 8086 offsets do.
        Emit(0x41,0xB8);Int(displacement);
        foreach(var register in new[]{@base,index}.Where(r=>r!=null))
        {
            LoadRegister(register!.Value);Emit(0x66,0x41,0x01,0xC0);
        }
        // As on the 8086, addressing through BP defaults to SS and everything else to DS, unless
        // an override is given.
        var defaultSegment=@base==X86Register.BP||index==X86Register.BP?X86Register.SS:X86Register.DS;
        // Only ES, CS, SS and DS are accepted as overrides.
        var resolvedSegment=segment==null?defaultSegment:Enum.TryParse(segment,true,out X86Register s)&&
            s is X86Register.ES or X86Register.CS or X86Register.SS or X86Register.DS?s:
            throw new UnsupportedInstructionException(_function.Name,_instruction,"invalid segment override");
        LoadRegister(resolvedSegment);Emit(0x89,0xC2,0x4C,0x89,0xE1,0x45,0x0F,0xB7,0xC0);
    }
    /// <summary>
    /// Emulates a word PUSH: SP -= 2 in state, then the parked EAX value is written to SS:new SP
    /// through the runtime.
    /// </summary>
    private void Push()
    {Emit(0x89,0x44,0x24,0x28);LoadRegister(X86Register.SP);Emit(0x66,0x83,0xE8,0x02);StoreRegister(X86Register.SP);Emit(0x44,0x0F,0xB7,0xC0);LoadRegister(X86Register.SS);Emit(0x89,0xC2,0x4C,0x89,0xE1,0x44,0x8B,0x4C,0x24,0x28);Call("__win16_write_word");}
    /// <summary>
    /// Emulates a word POP: it reads SS:old SP, stores SP + 2 in state, and leaves the popped word
    /// in EAX.
    /// </summary>
    private void Pop()
    {LoadRegister(X86Register.SP);Emit(0x44,0x0F,0xB7,0xC0);Emit(0x66,0x83,0xC0,0x02);StoreRegister(X86Register.SP);LoadRegister(X86Register.SS);Emit(0x89,0xC2,0x4C,0x89,0xE1);Call("__win16_read_word");}
    /// <summary>
    /// A CL count is taken as CX masked to its low byte.
    /// </summary>
    private void ReadShiftCount(IrOperand operand)
    {
        if(operand.Kind=="Register"&&Register(operand)==X86Register.CL)
        {
            LoadRegister(X86Register.CX);Emit(0x25);Int(0xFF);return;
        }
        if(operand.Kind!="Immediate"&&!(operand.Kind=="Symbol"&&_bindings.ContainsKey(operand.Text)))
            Fail("shift count must be an immediate, bound constant or CL");
        Read(operand);
    }
    /// <summary>
    /// Saves only the flags the shift or rotate defines: OF and CF for rotates, and OF, SF, ZF, PF
    /// and CF for shifts; other bits keep their guest values.
    /// </summary>
    private void SaveShiftFlags(bool rotate)
    {
        int preserved=rotate?0x801:0x8C5;
        Emit(0x9C,0x41,0x5B,0x41,0x81,0xE3);Int(preserved);
        // The count is masked to 5 bits, as the host does, before it is tested.
        Emit(0x41,0x89,0xCA,0x41,0x83,0xE2,0x1F);
        // For counts other than 1, OF is not taken from the host but copied from the previous
        // guest flags. The short jump skips that block when the count is 1.
        Emit(0x41,0x83,0xFA,0x01,0x74);int skip=_code.Count;Emit(0);
        Emit(0x41,0x81,0xE3);Int(~0x800);Emit(0x45,0x0F,0xB7,0x55,0x1A,0x41,0x81,0xE2);Int(0x800);Emit(0x45,0x09,0xD3);
        // Patches the short jump distance; the checked cast fails if the skipped block grows past
        // 255 bytes.
        _code[skip]=checked((byte)(_code.Count-skip-1));
        // Merges the preserved new bits with the unchanged old bits and writes the result back to
        // state.
        Emit(0x45,0x0F,0xB7,0x55,0x1A,0x41,0x81,0xE2);Int(~preserved);Emit(0x45,0x09,0xD3);
        StoreFlags();
    }
    /// <summary>
    /// Loads the guest's arithmetic flags (mask 0x8D5) into the host FLAGS through push and POPF,
    /// with bit 1 set as x86 requires.
    /// </summary>
    private void RestoreFlags(){LoadFlags();Emit(0x41,0x81,0xE3);Int(0x8D5);Emit(0x41,0x83,0xCB,0x02,0x41,0x53,0x9D);}
    /// <summary>
    /// Captures host FLAGS, keeps only the bits in mask, optionally clears AF (0x10), and ORs in
    /// the old guest bits outside mask before storing.
    /// </summary>
    private void SaveFlags(int mask,bool clearAuxiliaryCarry=false)
    {Emit(0x9C,0x41,0x5B,0x41,0x81,0xE3);Int(mask);if(clearAuxiliaryCarry)Emit(0x41,0x83,0xE3,0xEF);Emit(0x45,0x0F,0xB7,0x55,0x1A,0x41,0x81,0xE2);Int(~mask);Emit(0x45,0x09,0xD3);StoreFlags();}
    /// <summary>
    /// Loads the 16-bit guest flags word from a fixed state offset into R11D, where the flag
    /// helpers work on it.
    /// </summary>
    private void LoadFlags(){Emit(0x45,0x0F,0xB7,0x5D,0x1A);}
    private void StoreFlags(){Emit(0x66,0x45,0x89,0x5D,0x1A);}
    /// <summary>
    /// Sets the first two call arguments to context (RCX) and state (RDX) from r12 and r13.
    /// </summary>
    private void EmitContext()=>Emit(0x4C,0x89,0xE1,0x4C,0x89,0xEA);
    /// <summary>
    /// Calls the runtime fault handler, then returns 0 through the shared exit.
    /// </summary>
    private void EmitDispatchFault(){ EmitContext();Call("__win16_dispatch_fault");Emit(0x31,0xC0,0xE9);Branch("__native_binary_return"); }
    private void EmitTargetCall(CallDistance distance,bool hasSegment=false)
    {
        // A near target without a segment is cut to 16 bits and combined with the current CS, so
        // the runtime always gets segment:offset.
        if(distance!=CallDistance.Far&&!hasSegment)
        {
            Emit(0x25); Int(0xFFFF); LoadRegisterToHighCs();
        }
        Emit(0x41,0x89,0xC0); EmitContext(); Emit(0x41,0xB9); Int(distance==CallDistance.Far?1:0);
        Call("__win16_call_target");
    }
    /// <summary>
    /// Turns the offset in EAX into CS&lt;&lt;16 | offset, using [rsp+0x20] to keep the offset.
    /// </summary>
    private void LoadRegisterToHighCs()
    {
        Emit(0x89,0x44,0x24,0x20); LoadRegister(X86Register.CS);
        Emit(0xC1,0xE0,0x10,0x0B,0x44,0x24,0x20);
    }
    private static string ReadSymbol(RegisterWidth width)=>width==RegisterWidth.Byte?"__win16_read_byte":
        width==RegisterWidth.Dword?"__win16_read_dword":"__win16_read_word";
    private static string WriteSymbol(RegisterWidth width)=>width==RegisterWidth.Byte?"__win16_write_byte":
        width==RegisterWidth.Dword?"__win16_write_dword":"__win16_write_word";
    private void PrefixWidth(RegisterWidth width)
    { if(width==RegisterWidth.Word)Emit(0x66); }
    /// <summary>
    /// Immediates and symbols default to word; other operands use their own width, then the width
    /// of the instruction's first register operand, then word.
    /// </summary>
    private RegisterWidth Width(IrOperand operand)
    {
        if(operand.Kind is "Immediate" or "Symbol")
            return operand.Width==RegisterWidth.Dword?RegisterWidth.Dword:RegisterWidth.Word;
        return operand.Width??_instruction.Operands.FirstOrDefault(o=>o.Kind=="Register")?.Width??RegisterWidth.Word;
    }
    private void LoadRegister(X86Register r)
    {
        var(offset,highOffset,width)=RegisterView(r);
        // Zero-extends a byte or word field of the state into EAX; a dword register is also given
        // its high word from a separate field.
        Emit(0x41,0x0F,width==RegisterWidth.Byte?(byte)0xB6:(byte)0xB7,0x45,offset);
        if(width==RegisterWidth.Dword){Emit(0x45,0x0F,0xB7,0x55,highOffset,0x41,0xC1,0xE2,0x10,0x44,0x09,0xD0);}
    }
    private void StoreRegister(X86Register r)
    {
        var(offset,highOffset,width)=RegisterView(r);
        // Word and dword stores write the low 16 bits with a 0x66 prefix; a dword then writes bits
        // 16 to 31 to its high field.
        if(width!=RegisterWidth.Byte)Emit(0x66);
        Emit(0x41,(byte)(width==RegisterWidth.Byte?0x88:0x89),0x45,offset);
        if(width==RegisterWidth.Dword){Emit(0x41,0x89,0xC2,0x41,0xC1,0xEA,0x10,0x66,0x45,0x89,0x55,highOffset);}
    }
    /// <summary>
    /// Relies on the enum order: values from EAX on are dword registers kept as a word field plus a
    /// "High" field (EAX gives AX and AXHigh). AL to DH are byte views of the AX-style fields, with
    /// the H form at offset + 1.
    /// </summary>
    private (byte Low,byte High,RegisterWidth Width)RegisterView(X86Register r)
    {
        var name=r.ToString();
        if(r>=X86Register.EAX)
        {
            var letters=name[1..];
            return(Offset(letters),Offset(letters+"High"),RegisterWidth.Dword);
        }
        if(r>=X86Register.AL&&r<=X86Register.DH)
            return((byte)(Offset(name[0]+"X")+(name[1]=='H'?1:0)),0,RegisterWidth.Byte);
        return(Offset(name),0,RegisterWidth.Word);
    }
    /// <summary>
    /// Field offsets come from the MachineState layout by name, so register names must match its
    /// field names; the checked cast fails on offsets above 255.
    /// </summary>
    private static byte Offset(string name)=>checked((byte)Marshal.OffsetOf<MachineState>(name).ToInt32());
    /// <summary>
    /// Uses the parsed register when present and otherwise parses the operand text, ignoring case.
    /// </summary>
    private X86Register Register(IrOperand operand)=>operand.Register??Enum.Parse<X86Register>(operand.Text,true);
    /// <summary>
    /// Checks an immediate against the width it will be used at and returns it as a 32-bit value.
    /// </summary>
    private int ImmediateValue(IrOperand operand,long value)
    {
        // PUSH and FLOW size the value from the operand itself; other instructions use their first
        // register or memory operand.
        var width=_instruction.Operation is "PUSH" or "FLOW"
            ?operand.Width==RegisterWidth.Dword?RegisterWidth.Dword:RegisterWidth.Word
            :(_instruction.Operands.FirstOrDefault(o=>o.Kind is "Register" or "Memory") is {} target?Width(target):RegisterWidth.Word);
        // A byte-encoded immediate used at a wider width is sign-extended as x86 imm8 forms are,
        // so 0xFF becomes -1.
        if(operand.Width==RegisterWidth.Byte&&width!=RegisterWidth.Byte)
        {
            if(value<-128||value>255)
                Fail("encoded byte immediate is outside -128..255");
            return unchecked((sbyte)value);
        }
        if(width==RegisterWidth.Dword)
        {
            // Values up to uint.MaxValue are allowed and wrap into int, so 0xFFFFFFFF becomes -1.
            if(value is < int.MinValue or > uint.MaxValue)Fail("dword immediate out of range");return (int)value;
        }
        if(width==RegisterWidth.Byte)
        {
            if(value is < sbyte.MinValue or > byte.MaxValue)Fail("byte immediate out of range");
        }
        else if(value is < short.MinValue or > ushort.MaxValue)
        {
            Fail("word immediate is outside -32768..65535");
        }
        return (int)value;
    }
    private long ParseImmediate(string text)
    {
        bool negative=text.StartsWith('-');var body=text.TrimStart('+','-');
        // Accepts an optional sign and decimal or 0x-prefixed hexadecimal; for example "-0x10"
        // gives -16.
        var value=body.StartsWith("0x",StringComparison.OrdinalIgnoreCase)?Convert.ToInt64(body[2..],16):long.Parse(body);
        return negative?-value:value;
    }
    /// <summary>
    /// Returns the second opcode byte of a 0F 8x rel32 conditional jump; conditions not listed are
    /// rejected.
    /// </summary>
    private byte ConditionCode(BranchCondition condition)=>condition switch
    {BranchCondition.Equal=>0x84,BranchCondition.NotEqual=>0x85,BranchCondition.Below=>0x82,BranchCondition.AboveOrEqual=>0x83,
     BranchCondition.BelowOrEqual=>0x86,BranchCondition.Above=>0x87,BranchCondition.Less=>0x8C,BranchCondition.GreaterOrEqual=>0x8D,
     BranchCondition.LessOrEqual=>0x8E,BranchCondition.Greater=>0x8F,BranchCondition.Sign=>0x88,BranchCondition.NotSign=>0x89,
     BranchCondition.Overflow=>0x80,BranchCondition.NotOverflow=>0x81,_=>throw new UnsupportedInstructionException(_function.Name,_instruction,$"condition {condition} is not lowered")};
    /// <summary>
    /// Emits a rel32 call with a zero field and records its offset for the linker.
    /// </summary>
    private void Call(string symbol){Emit(0xE8);_relocations.Add(new MachineCodeRelocation(_code.Count,symbol,MachineCodeRelocationKind.Relative32Call));Int(0);}
    /// <summary>
    /// Reserves a zero rel32 field for a label jump; Generate patches it at the end.
    /// </summary>
    private void Branch(string target){_branches.Add((_code.Count,target,_instruction));Int(0);}
    private void Require(int count){if(_instruction.Operands.Count!=count)Fail($"expected {count} operands");}
    /// <summary>
    /// Every rejection throws with the function name and current instruction; nothing is emitted in
    /// place of a failing instruction.
    /// </summary>
    private void Fail(string reason)=>throw new UnsupportedInstructionException(_function.Name,_instruction,reason);
    private void Emit(params byte[] bytes)=>_code.AddRange(bytes);
    /// <summary>
    /// Appends a 32-bit little-endian value, used for immediates and for zeroed displacement
    /// fields.
    /// </summary>
    private void Int(int value){Span<byte> b=stackalloc byte[4];BinaryPrimitives.WriteInt32LittleEndian(b,value);_code.AddRange(b.ToArray());}
}
