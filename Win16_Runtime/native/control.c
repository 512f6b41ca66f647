/* The native side of Win16ProgramControl and Win16CallDispatcher: the approved entry map, the
   block loop, control transfers and the instruction helpers generated code calls. Every helper
   takes the task context in RCX as NativeWin16Body passes it; a failure ends the process with
   exit code 30 instead of recording an error. */
enum { NearJump, FarJump, NearCall, FarCall, NearReturn, FarReturn };
enum { FarEntrySegment = 0xFFF8 };

static const Entry *Lookup(Task *task, u32 address)
{
    u32 low = 0, high = task->EntryCount;
    while (low < high)
    {
        u32 middle = (low + high) / 2;
        const Entry *entry = &task->Entries[middle];
        u32 key = (u32)entry->Segment << 16 | entry->Offset;
        if (key == address) return entry;
        if (key < address) low = middle + 1; else high = middle;
    }
    return 0;
}

static const Entry *Resolve(Task *task, u32 address, int code)
{
    const Entry *entry = Lookup(task, address);
    if (!entry || (code && entry->Kind != 1)) Fail(task, ExitCompatibility);
    return entry;
}

static u32 RunBody(Task *task, const Entry *entry) { return ((Body)(task->Code + entry->Native))(task, &task->State); }

/* A module procedure (F100:code from GetProcAddress) has no entry; it runs as an import would. */
static const Entry *Target(Task *task, u32 address) { return address >> 16 == 0xF100 && !Lookup(task, address) ? 0 : Resolve(task, address, 0); }
static u32 RunImport(Task *task, const Entry *entry, u32 address)
{
    return (entry ? RunBody(task, entry) : __win16_mm_service(task, &task->State, address & 0xFFFF)) & 0xFFFF;
}

/* Runs blocks until the frame's sentinel return address is reached. */
static void RunFrame(Task *task, Frame *frame)
{
    MachineState *state = &task->State;
    while (!frame->Returned)
    {
        const Entry *current = frame->Next;
        if (!current) Fail(task, ExitCompatibility);
        frame->Next = 0;
        state->CS = current->Segment; state->IP = current->Offset;
        RunBody(task, current);
    }
}

static Frame *PushFrame(Task *task, u32 sentinel, const Entry *next)
{
    if (task->Depth >= MaxFrames) Fail(task, ExitCompatibility);
    Frame *frame = &task->Frames[task->Depth++];
    frame->Sentinel = sentinel; frame->Next = next; frame->Returned = 0;
    return frame;
}

/* Win16ProgramControl.Execute: a far frame whose return address is a reserved sentinel no entry
   occupies; with pushFrame the arguments (first next to the return address) and the sentinel are
   pushed, otherwise the original code owns the stack (Enter). */
static void Execute(Task *task, u32 target, const u16 *arguments, u32 count, int pushFrame)
{
    MachineState *state = &task->State;
    const Entry *entry = Resolve(task, target, 1);
    u32 offset = 0xFFFF;
    while (Lookup(task, (u32)FarEntrySegment << 16 | offset))
        if (!offset--) Fail(task, ExitCompatibility);
    if (pushFrame)
    {
        for (u32 index = count; index-- > 0;) Push(task, state, arguments[index]);
        Push(task, state, FarEntrySegment);
        Push(task, state, (u16)offset);
    }
    u16 savedCS = state->CS, savedIP = state->IP;
    RunFrame(task, PushFrame(task, (u32)FarEntrySegment << 16 | offset, entry));
    task->Depth--;
    state->CS = savedCS; state->IP = savedIP;
}

void __win16_program_enter(Task *task, u32 target) { Execute(task, target, 0, 0, 0); }
void __win16_program_invoke(Task *task, u32 target, const u16 *arguments, u32 count) { Execute(task, target, arguments, count, 1); }

/* Win16ProgramControl.Transfer: schedules the block's one continuation, or runs an import stub
   synchronously and returns far from it with the cleanup bytes it reports. */
void __win16_flow_transfer(Task *task, MachineState *state, u32 value, u32 form)
{
    if (!task->Depth || form > FarReturn) Fail(task, ExitCompatibility);
    Frame *frame = &task->Frames[task->Depth - 1];
    if (frame->Next || frame->Returned) Fail(task, ExitCompatibility);
    if (form >= NearReturn)
    {
        int far = form == FarReturn;
        u16 offset = ReadWord(task, state->SS, state->SP);
        u16 segment = far ? ReadWord(task, state->SS, (u16)(state->SP + 2)) : state->CS;
        u32 destination = (u32)segment << 16 | offset;
        if (value > 0xFFFF) Fail(task, ExitCompatibility);
        const Entry *next = destination == frame->Sentinel ? 0 : Resolve(task, destination, 1);
        state->SP = (u16)(state->SP + (far ? 4 : 2) + value);
        state->CS = segment; state->IP = offset;
        if (next) frame->Next = next; else frame->Returned = 1;
        return;
    }
    int push = form == NearCall || form == FarCall, far = form == FarCall || form == FarJump;
    if (!far && value >> 16 != state->CS) Fail(task, ExitCompatibility);
    const Entry *entry = far ? Target(task, value) : Resolve(task, value, 0);
    if ((!entry || entry->Kind != 1) && !far) Fail(task, ExitCompatibility);
    if (push)
    {
        if (far) Push(task, state, state->CS);
        Push(task, state, state->IP);
    }
    if (entry && entry->Kind == 1) { frame->Next = entry; return; }
    u16 stack = state->SS;
    state->CS = (u16)(value >> 16); state->IP = (u16)value;
    u32 cleanup = RunImport(task, entry, value);
    if (state->SS != stack) Fail(task, ExitCompatibility);
    __win16_flow_transfer(task, state, cleanup, FarReturn);
}

/* Win16CallDispatcher.Call: pushes the return address, runs the callee until it returns there,
   and restores the registers the Win16 convention preserves (BP, DS, SI, DI). */
void __win16_call_target(Task *task, MachineState *state, u32 value, u32 far)
{
    const Entry *entry = far ? Target(task, value) : Resolve(task, value, 0);
    if (!far && value >> 16 != state->CS) Fail(task, ExitCompatibility);
    u16 bp = state->BP, ds = state->DS, si = state->SI, di = state->DI, cs = state->CS, ip = state->IP, ss = state->SS;
    if (far) Push(task, state, cs);
    Push(task, state, ip);
    state->CS = (u16)(value >> 16); state->IP = (u16)value;
    if (!entry || entry->Kind == 2)
    {
        u32 cleanup = RunImport(task, entry, value);
        state->SS = ss;
        state->IP = Pop(task, state);
        if (far) state->CS = Pop(task, state);
        state->SP = (u16)(state->SP + cleanup);
    }
    else
    {
        RunFrame(task, PushFrame(task, (u32)cs << 16 | ip, entry));
        task->Depth--;
    }
    state->CS = cs;
    state->BP = bp; state->DS = ds; state->SI = si; state->DI = di;
}

/* Win16CallDispatcher.Tail: the target becomes the running block's continuation. */
u32 __win16_tail_target(Task *task, MachineState *state, u32 pointer, u32 farJump)
{
    const Entry *entry = Resolve(task, pointer, 1);
    if (!farJump && pointer >> 16 != state->CS) Fail(task, ExitCompatibility);
    if (!task->Depth || task->Frames[task->Depth - 1].Next) Fail(task, ExitCompatibility);
    state->CS = (u16)(pointer >> 16); state->IP = (u16)pointer;
    task->Frames[task->Depth - 1].Next = entry;
    return 0;
}

void __win16_dispatch_fault(Task *task, MachineState *state) { (void)state; Fail(task, ExitCompatibility); }

/* Service ids number the managed API registry, which the package does not carry; whole-program
   code reaches imports through the entry map's stubs instead. */
void __win16_call_service(Task *task, MachineState *state, u32 service) { (void)state; (void)service; Fail(task, ExitCompatibility); }

/* Win16InstructionServices.String; operations are numbered LODSB, LODSW, MOVSB, MOVSW, STOSB,
   STOSW, SCASB, CMPSB, CMPSW and prefixes None, Rep, Repe, Repne. */
void __win16_string(Task *task, MachineState *state, u32 operation, u32 prefix)
{
    enum { Lodsb, Lodsw, Movsb, Movsw, Stosb, Stosw, Scasb, Cmpsb, Cmpsw };
    if (operation > Cmpsw || prefix > 3) Fail(task, ExitCompatibility);
    int repeat = prefix != 0;
    int width = operation == Lodsw || operation == Movsw || operation == Stosw || operation == Cmpsw ? 2 : 1;
    while (!repeat || state->CX)
    {
        int stride = (state->Flags & 0x400) ? -width : width;
        switch (operation)
        {
        case Lodsb: state->AX = (u16)((state->AX & 0xFF00) | __win16_read_byte(task, state->DS, state->SI)); break;
        case Lodsw: state->AX = ReadWord(task, state->DS, state->SI); break;
        case Movsb: __win16_write_byte(task, state->ES, state->DI, __win16_read_byte(task, state->DS, state->SI)); break;
        case Movsw: WriteWord(task, state->ES, state->DI, ReadWord(task, state->DS, state->SI)); break;
        case Stosb: __win16_write_byte(task, state->ES, state->DI, state->AX); break;
        case Stosw: WriteWord(task, state->ES, state->DI, state->AX); break;
        default:
        {
            u32 left = operation != Scasb
                ? (width == 1 ? __win16_read_byte(task, state->DS, state->SI) : ReadWord(task, state->DS, state->SI))
                : (u8)state->AX;
            u32 right = width == 1 ? __win16_read_byte(task, state->ES, state->DI) : ReadWord(task, state->ES, state->DI);
            u32 mask = width == 1 ? 0xFF : 0xFFFF, sign = width == 1 ? 0x80 : 0x8000;
            u32 result = (left - right) & mask;
            u16 flags = (u16)((left < right ? 1 : 0) | ((__builtin_popcount(result & 0xFF) & 1) == 0 ? 4 : 0)
                | (((left ^ right ^ result) & 0x10) ? 0x10 : 0) | (result == 0 ? 0x40 : 0)
                | ((result & sign) ? 0x80 : 0) | (((left ^ right) & (left ^ result) & sign) ? 0x800 : 0));
            state->Flags = (u16)((state->Flags & ~(1 | 4 | 0x10 | 0x40 | 0x80 | 0x800)) | flags);
        }
        }
        if (operation < Stosb || operation >= Cmpsb) state->SI = (u16)(state->SI + stride);
        if (operation >= Movsb) state->DI = (u16)(state->DI + stride);
        if (!repeat) break;
        state->CX--;
        if (operation >= Scasb && (prefix == 3) == ((state->Flags & 0x40) != 0)) break;
    }
}

/* Win16InstructionServices.Divide: the low byte of form is the width in bits, bit 8 marks IDIV.
   A divide error (zero divisor or quotient overflow) is a compatibility failure. */
void __win16_divide(Task *task, MachineState *state, u32 divisor, u32 form)
{
    u32 bits = form & 0xFF;
    if (bits != 8 && bits != 16 && bits != 32) Fail(task, ExitCompatibility);
    u64 widthMask = bits == 32 ? 0xFFFFFFFFull : (1ull << bits) - 1;
    divisor &= (u32)widthMask;
    u64 dividend = bits == 8 ? state->AX : bits == 16 ? (u32)(state->AX | state->DX << 16)
        : ((u32)state->AX | (u32)state->AXHigh << 16) | (u64)((u32)state->DX | (u32)state->DXHigh << 16) << 32;
    u64 quotient, remainder;
    if (!(form & 0x100))
    {
        if (!divisor) Fail(task, ExitCompatibility);
        quotient = dividend / divisor; remainder = dividend % divisor;
        if (quotient > widthMask) Fail(task, ExitCompatibility);
    }
    else
    {
        i64 signedDividend = bits == 8 ? (i16)dividend : bits == 16 ? (i32)dividend : (i64)dividend;
        i64 signedDivisor = bits == 8 ? (i8)divisor : bits == 16 ? (i16)divisor : (i32)divisor;
        if (!signedDivisor || (signedDividend == (i64)0x8000000000000000ull && signedDivisor == -1)) Fail(task, ExitCompatibility);
        i64 q = signedDividend / signedDivisor, bound = 1ll << (bits - 1);
        if (q < -bound || q >= bound) Fail(task, ExitCompatibility);
        quotient = (u64)q; remainder = (u64)(signedDividend % signedDivisor);
    }
    if (bits == 8) state->AX = (u16)((remainder & 0xFF) << 8 | (quotient & 0xFF));
    else if (bits == 16) { state->AX = (u16)quotient; state->DX = (u16)remainder; }
    else
    {
        state->AX = (u16)quotient; state->AXHigh = (u16)(quotient >> 16);
        state->DX = (u16)remainder; state->DXHigh = (u16)(remainder >> 16);
    }
}

static void Finish(Task *task, u32 code);

/* Win16CallDispatcher.Interrupt with the DOS services a Win16 task uses: the frame of flags, CS
   and IP is pushed and popped around the service, and IF and TF are clear while it runs. */
u32 __win16_interrupt(Task *task, MachineState *state, u32 vector, u32 form)
{
    (void)form;
    u16 flags = state->Flags, cs = state->CS, ip = state->IP;
    Push(task, state, flags); Push(task, state, cs); Push(task, state, ip);
    state->Flags = (u16)(flags & ~0x0300);
    if (vector != 0x21) Fail(task, ExitCompatibility);
    switch (state->AX >> 8)
    {
    case 0x4C: Finish(task, ExitOk); break;
    case 0x30: state->AX = 0x0005; state->BX = 0; state->CX = 0; break;
    case 0x19: state->AX = (u16)((state->AX & 0xFF00) | 2); break;
    case 0x0E: state->AX = (u16)((state->AX & 0xFF00) | 26); break;
    case 0x2A:
    case 0x2C:
    {
        u32 ticks = ui_native_GetTickCount() / 10;
        if ((state->AX >> 8) == 0x2C) { state->CX = (u16)((ticks / 360000 % 24) << 8 | (ticks / 6000 % 60)); state->DX = (u16)((ticks / 100 % 60) << 8 | (ticks % 100)); }
        else { state->CX = 1992; state->DX = 0x0101; state->AX = (u16)(state->AX & 0xFF00); }
        break;
    }
    default: Fail(task, ExitCompatibility);
    }
    state->IP = Pop(task, state); state->CS = Pop(task, state);
    state->Flags = (u16)((Pop(task, state) & ~1) | (state->Flags & 1));
    return 1;
}
