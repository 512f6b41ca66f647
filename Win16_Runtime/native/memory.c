/* Freestanding support, failure exits, original segment memory and the generated-code memory
   helpers (the native side of SegmentMemory and NativeWin16Body's read/write adapters). */
void *memcpy(void *target, const void *source, usize count)
{
    u8 *t = target; const u8 *s = source;
    while (count--) *t++ = *s++;
    return target;
}
void *memset(void *target, int value, usize count)
{
    u8 *t = target;
    while (count--) *t++ = (u8)value;
    return target;
}
int memcmp(const void *left, const void *right, usize count)
{
    const u8 *l = left, *r = right;
    for (; count; count--, l++, r++) if (*l != *r) return *l - *r;
    return 0;
}

/* Ends the process with a manifest exit code; nothing is unwound, the heap goes with the process. */
static __attribute__((noreturn, cold)) void Fail(Task *task, u32 code)
{
    task->ExitProcess(code);
    __builtin_unreachable();
}

static u16 Get16(const u8 *p) { return (u16)(p[0] | p[1] << 8); }
static u32 Get32(const u8 *p) { return p[0] | p[1] << 8 | p[2] << 16 | (u32)p[3] << 24; }
static void Put16(u8 *p, u32 v) { p[0] = (u8)v; p[1] = (u8)(v >> 8); }
static void Put32(u8 *p, u32 v) { Put16(p, v); Put16(p + 2, v >> 16); }

static Segment *FindSegment(Task *task, u32 selector)
{
    u32 index = task->Selectors[selector & 0xFFFF];
    return index ? &task->Segments[index - 1] : 0;
}

/* Bit 0 of Flags is read, bit 1 write; an access must lie wholly inside the segment's limit. */
static u8 *Span(Task *task, u32 selector, u32 offset, u32 size, u16 access)
{
    Segment *segment = FindSegment(task, selector);
    offset &= 0xFFFF;
    if (!segment || (segment->Flags & access) != access || offset + size > segment->Limit)
        Fail(task, ExitCompatibility);
    return segment->Base + offset;
}

static Segment *AddSegment(Task *task, u16 selector, u32 size, u16 flags)
{
    if (!selector || task->Selectors[selector] || task->SegmentCount >= MaxSegments || size == 0 || size > 65536)
        return 0;
    u8 *base = native_HeapAlloc(task->Heap, 8, size);
    if (!base) return 0;
    Segment *segment = &task->Segments[task->SegmentCount++];
    segment->Base = base; segment->Limit = size; segment->Flags = flags; segment->Selector = selector;
    task->Selectors[selector] = (u16)task->SegmentCount;
    return segment;
}

u32 __win16_read_byte(Task *task, u32 segment, u32 offset) { return *Span(task, segment, offset, 1, 1); }
u32 __win16_read_word(Task *task, u32 segment, u32 offset) { return Get16(Span(task, segment, offset, 2, 1)); }
u32 __win16_read_dword(Task *task, u32 segment, u32 offset) { return Get32(Span(task, segment, offset, 4, 1)); }
void __win16_write_byte(Task *task, u32 segment, u32 offset, u32 value) { *Span(task, segment, offset, 1, 2) = (u8)value; }
void __win16_write_word(Task *task, u32 segment, u32 offset, u32 value) { Put16(Span(task, segment, offset, 2, 2), value); }
void __win16_write_dword(Task *task, u32 segment, u32 offset, u32 value) { Put32(Span(task, segment, offset, 4, 2), value); }

static u16 ReadWord(Task *task, u16 segment, u16 offset) { return (u16)__win16_read_word(task, segment, offset); }
static void WriteWord(Task *task, u16 segment, u16 offset, u16 value) { __win16_write_word(task, segment, offset, value); }
static void Push(Task *task, MachineState *state, u16 value)
{
    state->SP = (u16)(state->SP - 2);
    WriteWord(task, state->SS, state->SP, value);
}
static u16 Pop(Task *task, MachineState *state)
{
    u16 value = ReadWord(task, state->SS, state->SP);
    state->SP = (u16)(state->SP + 2);
    return value;
}

/* The local heap: first-fit even-sized blocks inside the automatic data segment, tracked in a
   sorted table outside original memory, as Win16LocalHeap does. Offset 0 is the failure result. */
static u32 LocalRounded(u32 bytes) { return bytes > 0xFFFE ? 0 : ((bytes ? bytes : 1) + 1) & ~1u; }
static u16 LocalAllocate(Task *task, u32 bytes, u16 flags)
{
    u32 size = LocalRounded(bytes), previous = task->HeapStart, index = 0;
    if ((flags & ~0x0060) || !size || task->BlockCount >= MaxBlocks) return 0;
    for (; index < task->BlockCount; index++)
    {
        if (task->Blocks[index].Offset - previous >= size) break;
        previous = task->Blocks[index].Offset + task->Blocks[index].Size;
    }
    if (index == task->BlockCount && task->HeapEnd - previous < size) return 0;
    for (u32 move = task->BlockCount++; move > index; move--) task->Blocks[move] = task->Blocks[move - 1];
    task->Blocks[index].Offset = (u16)previous; task->Blocks[index].Size = (u16)size;
    if (flags & 0x0040) memset(Span(task, task->HeapSelector, previous, size, 2), 0, size);
    return (u16)previous;
}
static int LocalFind(Task *task, u16 pointer)
{
    for (u32 index = 0; index < task->BlockCount; index++) if (task->Blocks[index].Offset == pointer) return (int)index;
    return -1;
}
static int LocalFree(Task *task, u16 pointer)
{
    int index = LocalFind(task, pointer);
    if (index < 0) return 0;
    for (u32 move = (u32)index; move + 1 < task->BlockCount; move++) task->Blocks[move] = task->Blocks[move + 1];
    task->BlockCount--;
    return 1;
}
static u16 LocalReallocate(Task *task, u16 pointer, u32 bytes, u16 flags)
{
    int index = LocalFind(task, pointer);
    if ((flags & ~0x0062) || index < 0) return 0;
    if (!bytes) { LocalFree(task, pointer); return 0; }
    u32 size = LocalRounded(bytes), old = task->Blocks[index].Size;
    u32 next = (u32)index + 1 < task->BlockCount ? task->Blocks[index + 1].Offset : task->HeapEnd;
    if (!size) return 0;
    if (size <= next - pointer)
    {
        if (size > old && (flags & 0x0040)) memset(Span(task, task->HeapSelector, pointer + old, size - old, 2), 0, size - old);
        task->Blocks[index].Size = (u16)size;
        return pointer;
    }
    if (!(flags & 0x0002)) return 0;
    u16 replacement = LocalAllocate(task, bytes, flags & 0x0040);
    if (!replacement) return 0;
    u32 keep = old < size ? old : size;
    memcpy(Span(task, task->HeapSelector, replacement, keep, 2), Span(task, task->HeapSelector, pointer, keep, 1), keep);
    LocalFree(task, pointer);
    return replacement;
}
static u32 LocalSize(Task *task, u16 pointer)
{
    int index = LocalFind(task, pointer);
    return index < 0 ? 0 : task->Blocks[index].Size;
}
