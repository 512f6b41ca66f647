/* __win16_package_bootstrap: reads the task image NeWholeProgramPackager writes, maps the
   original segments and the local heap into heap memory, checks the entry map and the native
   resource objects, then exits (package ABI 1) or enters the original CS:IP (ABI 2). */
typedef struct Reader { const u8 *Data; u32 Length, Position; int Bad; } Reader;

static const u8 *Take(Reader *reader, u32 count)
{
    if (reader->Bad || count > reader->Length - reader->Position) { reader->Bad = 1; return 0; }
    const u8 *at = reader->Data + reader->Position;
    reader->Position += count;
    return at;
}
static u32 Take16(Reader *reader) { const u8 *p = Take(reader, 2); return p ? Get16(p) : 0; }
static u32 Take32(Reader *reader) { const u8 *p = Take(reader, 4); return p ? Get32(p) : 0; }

/* A name is Latin-1 with its trailing NUL counted in the length; length 0 is no name. */
static const char *TakeName(Reader *reader)
{
    u32 length = Take32(reader);
    const u8 *name = Take(reader, length);
    if (length && name && name[length - 1]) reader->Bad = 1;
    return length && name ? (const char *)name : 0;
}

static void CloseWindows(Task *task);
static void CloseModules(Task *task);
static void Finish(Task *task, u32 code)
{
    void (*exitProcess)(u32) = task->ExitProcess;
    CloseWindows(task);
    if (task->ModuleReferences) CloseModules(task);
    for (u32 index = 0; index < MaxFiles; index++)
        if (task->Files[index].Open) native__lclose(task->Files[index].File);
    if (!native_HeapDestroy(task->Heap) && !code) code = ExitCleanup;
    exitProcess(code);
    __builtin_unreachable();
}

static u32 ReadImage(Task *task)
{
    Reader reader = { task->Image, task->ImageLength, 0, 0 };
    if (Take32(&reader) != 0x374B5457u) return ExitInvalid;
    task->Version = Take32(&reader);
    if ((task->Version != 1 && task->Version != 2) || Take32(&reader) != sizeof(MachineState)) return ExitInvalid;
    task->SegmentCount = 0;
    u32 segments = Take32(&reader);
    task->EntryCount = Take32(&reader); task->ChipsCount = Take32(&reader); task->WepCount = Take32(&reader);
    u32 heapOffset = Take16(&reader), heapSize = Take16(&reader);
    const u8 *state = Take(&reader, sizeof(MachineState));
    u32 start = Take32(&reader);
    if (reader.Bad || segments > MaxSegments || task->ChipsCount + task->WepCount > 65535) return ExitInvalid;
    memcpy(&task->State, state, sizeof(MachineState));
    if (start != ((u32)task->State.CS << 16 | task->State.IP)) return ExitInvalid;
    for (u32 index = 0; index < segments; index++)
    {
        u32 selector = Take16(&reader), flags = Take16(&reader), allocated = Take32(&reader), initialized = Take32(&reader);
        const u8 *bytes = Take(&reader, initialized);
        if (reader.Bad || flags > 7 || initialized > allocated || !selector || task->Selectors[selector]) return ExitInvalid;
        Segment *segment = AddSegment(task, (u16)selector, allocated, (u16)flags);
        if (!segment) return allocated > 65536 || !allocated ? ExitInvalid : ExitAllocation;
        memcpy(segment->Base, bytes, initialized);
    }
    task->Entries = (const Entry *)Take(&reader, task->EntryCount * (u32)sizeof(Entry));
    if (reader.Bad || task->EntryCount > 0x100000) return ExitInvalid;
    for (u32 index = 0; index < task->EntryCount; index++)
    {
        const Entry *entry = &task->Entries[index];
        if ((entry->Kind != 1 && entry->Kind != 2) || entry->Reserved || entry->Native >= task->CodeLength) return ExitInvalid;
        if (index && ((u32)entry[-1].Segment << 16 | entry[-1].Offset) >= ((u32)entry->Segment << 16 | entry->Offset)) return ExitInvalid;
    }
    u32 resources = task->ChipsCount + task->WepCount;
    task->Resources = native_HeapAlloc(task->Heap, 8, (resources + 1) * sizeof(Resource));
    if (!task->Resources) return ExitAllocation;
    for (u32 index = 0; index < resources; index++)
    {
        Resource *resource = &task->Resources[index];
        resource->Module = index < task->ChipsCount ? 0 : 1;
        resource->Ordinal = (u16)(index < task->ChipsCount ? index + 1 : index - task->ChipsCount + 1);
        resource->Type = (u16)Take16(&reader); resource->Id = (u16)Take16(&reader);
        resource->TypeName = TakeName(&reader); resource->IdName = TakeName(&reader);
        resource->Length = Take32(&reader); resource->Data = Take(&reader, resource->Length);
        resource->ConvertedLength = Take32(&reader); resource->Converted = Take(&reader, resource->ConvertedLength);
        /* A DLGTEMPLATE must be DWORD-aligned, so a converted form the image leaves unaligned is copied. */
        if (resource->ConvertedLength && resource->Converted && ((usize)resource->Converted & 3))
        {
            u8 *copy = native_HeapAlloc(task->Heap, 0, resource->ConvertedLength);
            if (!copy) return ExitAllocation;
            resource->Converted = memcpy(copy, resource->Converted, resource->ConvertedLength);
        }
    }
    if (reader.Bad || reader.Position != reader.Length) return ExitInvalid;
    /* The initial CS:IP must be approved compiled code, and SS and the heap's DS writable. */
    const Entry *entry = Lookup(task, start);
    Segment *stack = FindSegment(task, task->State.SS), *data = FindSegment(task, task->State.DS);
    if (!entry || entry->Kind != 1 || !stack || !(stack->Flags & 2)) return ExitInvalid;
    if (heapSize)
    {
        if (!data || !(data->Flags & 2) || heapOffset < 2 || (heapOffset & 1) || heapOffset + heapSize > data->Limit) return ExitInvalid;
        task->HeapSelector = task->State.DS; task->HeapStart = (u16)heapOffset; task->HeapEnd = (u16)(heapOffset + heapSize);
    }
    return ExitOk;
}

/* Win16 packed 5-byte accelerators become 6-byte ACCEL entries, as the packager converts them. */
static int AcceleratorsMatch(const Resource *resource)
{
    u32 out = 0, final = 0;
    for (u32 at = 0; at + 5 <= resource->Length && !final; at += 5, out += 6)
    {
        const u8 *source = resource->Data + at, *converted = resource->Converted + out;
        if (out + 6 > resource->ConvertedLength || converted[0] != (source[0] & 0x7F) || converted[1] || memcmp(converted + 2, source + 1, 4))
            return 0;
        final = source[0] & 0x80;
    }
    return final && out == resource->ConvertedLength;
}

static const Resource *FindResource(Task *task, u16 module, u16 type, u16 id)
{
    for (u32 index = 0; index < task->ChipsCount + task->WepCount; index++)
    {
        const Resource *resource = &task->Resources[index];
        if (resource->Module == module && resource->Type == type && resource->Id == id && !resource->IdName) return resource;
    }
    return 0;
}

/* Builds a Win16 menu template level with real menu objects; returns 0 when malformed or refused. */
static HANDLE BuildMenu(const u8 **cursor, const u8 *end, int popup, int depth)
{
    HANDLE menu = popup ? ui_native_CreatePopupMenu() : ui_native_CreateMenu();
    WCHAR text[128];
    if (!menu) return 0;
    for (;;)
    {
        if (depth > 8 || end - *cursor < 3) { ui_native_DestroyMenu(menu); return 0; }
        u16 flags = Get16(*cursor), id = 0;
        *cursor += 2;
        if (!(flags & 0x10)) { if (end - *cursor < 2) { ui_native_DestroyMenu(menu); return 0; } id = Get16(*cursor); *cursor += 2; }
        u32 length = 0;
        while (*cursor < end && **cursor) { if (length < 127) text[length++] = **cursor; (*cursor)++; }
        if (*cursor >= end) { ui_native_DestroyMenu(menu); return 0; }
        (*cursor)++;
        text[length] = 0;
        usize item = id;
        if (flags & 0x10)
        {
            HANDLE child = BuildMenu(cursor, end, 1, depth + 1);
            if (!child) { ui_native_DestroyMenu(menu); return 0; }
            item = (usize)child;
        }
        u32 kind = flags & 0x10 ? 0x10 : (!length && !id ? 0x800 : 0);
        if (!ui_native_AppendMenuW(menu, kind | (flags & 0x0B), item, kind == 0x800 ? 0 : text)) { ui_native_DestroyMenu(menu); return 0; }
        if (flags & 0x80) return menu;
    }
}

static i64 ResourceDialogProcedure(HANDLE window, u32 message, u64 wParam, i64 lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 0;
}

/* The native objects behind bitmap (2), menu (4) and icon (14) or cursor (12) group resources;
   a group gives its member image at the index. */
static HANDLE GroupImage(Task *task, const Resource *group, u32 member)
{
    const Resource *image = FindResource(task, group->Module, group->Type == 14 ? 3 : 1, Get16(group->Data + 6 + member * 14 + 12));
    return image ? ui_native_CreateIconFromResourceEx(image->Data, image->Length, group->Type == 14, 0x00030000, 0, 0, 0) : 0;
}
static HANDLE ResourceBitmap(const Resource *resource)
{
    if (resource->Length < 16) return 0;
    u32 header = Get32(resource->Data), bits = Get16(resource->Data + (header == 12 ? 10 : 14));
    u32 colors = header == 12 ? 0 : Get32(resource->Data + 32);
    if (!colors && bits <= 8) colors = 1u << bits;
    u32 offset = header + colors * (header == 12 ? 3 : 4);
    if (header < 12 || offset >= resource->Length) return 0;
    HANDLE dc = ui_native_GetDC(0);
    HANDLE bitmap = ui_native_CreateDIBitmap(dc, resource->Data, 4, resource->Data + offset, resource->Data, 0);
    ui_native_ReleaseDC(0, dc);
    return bitmap;
}
static HANDLE ResourceMenu(const Resource *resource)
{
    if (resource->Length < 4) return 0;
    const u8 *cursor = resource->Data + 4 + Get16(resource->Data + 2);
    return cursor < resource->Data + resource->Length ? BuildMenu(&cursor, resource->Data + resource->Length, 0, 0) : 0;
}

/* Creates and releases the real Windows object behind each resource a consumer loads. */
static int CheckResource(Task *task, const Resource *resource)
{
    switch (resource->Type)
    {
    case 9:
    {
        if (!AcceleratorsMatch(resource)) return 0;
        HANDLE table = ui_native_CreateAcceleratorTableW(resource->Converted, (i32)(resource->ConvertedLength / 6));
        return table && ui_native_DestroyAcceleratorTable(table);
    }
    case 2:
    {
        HANDLE bitmap = ResourceBitmap(resource);
        return bitmap && ui_native_DeleteObject(bitmap);
    }
    case 12:
    case 14:
    {
        if (resource->Length < 6) return 0;
        u32 count = Get16(resource->Data + 4);
        if (6 + count * 14 > resource->Length) return 0;
        for (u32 index = 0; index < count; index++)
        {
            HANDLE handle = GroupImage(task, resource, index);
            if (!handle || !(resource->Type == 14 ? ui_native_DestroyIcon(handle) : ui_native_DestroyCursor(handle))) return 0;
        }
        return 1;
    }
    case 4:
    {
        HANDLE menu = ResourceMenu(resource);
        return menu && ui_native_DestroyMenu(menu);
    }
    case 5:
    {
        /* The two utility Hall-of-Fame templates need the original's custom classes. */
        if (resource->Module == 1 && (resource->Id == 200 || resource->Id == 300)) return resource->ConvertedLength != 0;
        if (!resource->ConvertedLength) return 0;
        HANDLE dialog = package_CreateDialogIndirectParamW(ui_native_GetModuleHandleW(0), resource->Converted, 0,
            (void *)ResourceDialogProcedure, 0);
        return dialog && ui_native_DestroyWindow(dialog);
    }
    default:
        return 1;
    }
}

static void InstallServices(Task *task);

u32 __win16_package_bootstrap(const u8 *image, u32 length, u8 *code, u32 codeLength)
{
    static const WCHAR kernel[] = { 'K', 'E', 'R', 'N', 'E', 'L', '3', '2', '.', 'D', 'L', 'L', 0 };
    /* Executable, for the window, dialog and timer procedure thunks. */
    HANDLE heap = native_HeapCreate(0x00040000, 0, 0);
    if (!heap) return ExitAllocation;
    Task *task = native_HeapAlloc(heap, 8, sizeof(Task));
    if (!task) { native_HeapDestroy(heap); return ExitAllocation; }
    task->Heap = heap;
    task->ExitProcess = (void (*)(u32))ui_native_GetProcAddress(ui_native_GetModuleHandleW(kernel), "ExitProcess");
    if (!task->ExitProcess) { native_HeapDestroy(heap); return ExitAllocation; }
    task->Image = image; task->ImageLength = length; task->Code = code; task->CodeLength = codeLength;
    u32 result = ReadImage(task);
    if (result) Finish(task, result);
    for (u32 index = 0; index < task->ChipsCount + task->WepCount; index++)
    {
        const Resource *resource = &task->Resources[index];
        if (!CheckResource(task, resource))
            Finish(task, (resource->Module ? ExitWepResource : ExitChipsResource) + resource->Ordinal);
    }
    InstallServices(task);
    if (task->Version == 2) __win16_program_enter(task, (u32)task->State.CS << 16 | task->State.IP);
    Finish(task, ExitOk);
    return ExitOk;
}
