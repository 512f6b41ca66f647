/* Windows, messages and GDI: the native side of Win16GuiHandles, Win16TaskWindowHost,
   Win16TaskGui, Win16TaskUserStructures, Win16TaskGraphics and Win16TaskGuiResources. A Win16
   handle is an index into the task's handle table; a native window, dialog or timer procedure is
   a small thunk in the task's executable heap that adds the task (and the class) as arguments. */

/* Reads Pascal arguments by layout, first argument first: 'l' and 't' are dwords, any other
   letter a word. Returns the argument bytes the callee pops. */
static u32 Args(Task *task, const char *layout, u32 *values)
{
    u32 at = 0;
    for (u32 index = Length(layout); index-- > 0;)
    {
        int wide = layout[index] == 'l' || layout[index] == 't';
        values[index] = wide ? Dword(task, at) : Word(task, at);
        at += wide ? 4 : 2;
    }
    return at;
}
static u8 *Far(Task *task, u32 pointer, u32 size, u16 access) { return Span(task, pointer >> 16, pointer, size, access); }
/* Native 32-bit fields to Win16 16-bit fields (truncated) and back (sign-extended). */
static void Narrow(u8 *guest, const u8 *native, u32 fields) { for (u32 index = 0; index < fields; index++) Put16(guest + index * 2, Get32(native + index * 4)); }
static void Widen(u8 *native, const u8 *guest, u32 fields) { for (u32 index = 0; index < fields; index++) Put32(native + index * 4, (u32)(i32)(i16)Get16(guest + index * 2)); }
/* A far RECT as four native ints; a null pointer gives null. */
static i32 *Rect(Task *task, u32 pointer, i32 *rect)
{
    if (!pointer) return 0;
    Widen((u8 *)rect, Far(task, pointer, 8, 1), 4);
    return rect;
}

/* A far ANSI string (count bytes, or NUL-terminated when count is negative) widened into buffer;
   a pointer whose segment is 0 is an atom or integer resource and passes as its number. */
static WCHAR *Wide(Task *task, u32 pointer, i32 count, WCHAR *buffer, u32 capacity)
{
    if (!(pointer >> 16)) return (WCHAR *)(usize)(u16)pointer;
    const u8 *text = count < 0 ? (const u8 *)String(task, pointer) : Far(task, pointer, (u32)count, 1);
    u32 index = 0;
    for (; count < 0 ? text[index] != 0 : index < (u32)count; index++)
    {
        if (index + 1 >= capacity) Fail(task, ExitCompatibility);
        buffer[index] = text[index];
    }
    buffer[index] = 0;
    return buffer;
}
static WCHAR *Text(Task *task, u32 pointer, WCHAR *buffer) { return Wide(task, pointer, -1, buffer, 256); }
static int SameName(const WCHAR *name, const char *text)
{
    for (; *text; name++, text++) if ((*name & ~0x20) != (*text & ~0x20)) return 0;
    return !*name;
}

static GuiHandle *HandleEntry(Task *task, u32 id, u16 kind)
{
    return id && id < MaxHandles && task->Handles[id].Kind == kind ? &task->Handles[id] : 0;
}
/* The window host's reading: zero is null, and an unknown id or one of another kind ends the task. */
static HANDLE Handle(Task *task, u32 id, u16 kind)
{
    GuiHandle *entry = HandleEntry(task, id, kind);
    if (id && !entry) Fail(task, ExitCompatibility);
    return entry ? entry->Native : 0;
}
/* The user-structure reading: an unknown id is null. */
static HANDLE Lenient(Task *task, u32 id, u16 kind) { GuiHandle *entry = HandleEntry(task, id, kind); return entry ? entry->Native : 0; }
/* One id per native object and kind; 0 and -1 are failed handles, and a full table gives 0. */
static u16 AddHandle(Task *task, HANDLE native, u16 kind, u16 owned, u16 parent)
{
    u32 free = 0;
    if (!native || native == (HANDLE)-1) return 0;
    for (u32 id = 1; id < MaxHandles; id++)
    {
        GuiHandle *entry = &task->Handles[id];
        if (entry->Kind == kind && entry->Native == native) return (u16)id;
        if (!entry->Kind && !free) free = id;
    }
    if (free)
    {
        GuiHandle *entry = &task->Handles[free];
        entry->Native = native; entry->Kind = kind; entry->Owned = owned; entry->Parent = parent;
    }
    return (u16)free;
}
static u16 Window(Task *task, HANDLE native) { return AddHandle(task, native, KindWindow, 0, 0); }
/* Drops an id and, first, every id that belongs to it. */
static void Forget(Task *task, u32 id)
{
    for (u32 child = 1; child < MaxHandles; child++)
        if (child != id && task->Handles[child].Kind && task->Handles[child].Parent == id) Forget(task, child);
    if (task->Handles[id].Words) native_HeapFree(task->Heap, 0, task->Handles[id].Words);
    memset(&task->Handles[id], 0, sizeof(GuiHandle));
}

/* sub rsp,38h; mov rax,task; mov [rsp+20h],rax; mov qword [rsp+28h],extra; mov rax,target;
   call rax; add rsp,38h; ret */
static u8 *Thunk(Task *task, void *target, u32 extra)
{
    static const u8 code[] = { 0x48, 0x83, 0xEC, 0x38, 0x48, 0xB8, 0, 0, 0, 0, 0, 0, 0, 0, 0x48, 0x89, 0x44, 0x24, 0x20,
        0x48, 0xC7, 0x44, 0x24, 0x28, 0, 0, 0, 0, 0x48, 0xB8, 0, 0, 0, 0, 0, 0, 0, 0, 0xFF, 0xD0, 0x48, 0x83, 0xC4, 0x38, 0xC3 };
    u8 *thunk = native_HeapAlloc(task->Heap, 0, sizeof code);
    if (!thunk) Fail(task, ExitAllocation);
    memcpy(thunk, code, sizeof code);
    u64 self = (u64)task, address = (u64)target;
    memcpy(thunk + 6, &self, 8); memcpy(thunk + 24, &extra, 4); memcpy(thunk + 30, &address, 8);
    return thunk;
}

/* Runs original code far on the caller's stack with DS the task's instance, and restores every
   register afterwards; the Pascal callee must pop its own arguments. Returns DX:AX. */
static u32 Callback(Task *task, u32 target, const u16 *arguments, u32 count)
{
    MachineState saved = task->State;
    task->State.DS = task->Instance;
    Execute(task, target, arguments, count, 1);
    u32 result = task->State.AX | (u32)task->State.DX << 16;
    if (task->State.SS != saved.SS || task->State.SP != saved.SP) Fail(task, ExitCompatibility);
    task->State = saved;
    return result;
}

/* Win16TaskWindowHost.ToGuest: native message values as the Win16 procedure sees them. */
static void ToGuest(Task *task, u32 message, u64 wParam, i64 lParam, Delivery *guest)
{
    u32 high = (u32)(wParam >> 16 & 0xFFFF) << 16;
    if (message > 0xFFFF) Fail(task, ExitCompatibility);
    guest->Guest = (u16)message; guest->GuestW = (u16)wParam; guest->GuestL = (u32)lParam;
    switch (message)
    {
    case 0x006: case 0x111: guest->GuestL = Window(task, (HANDLE)lParam) | high; break;
    case 0x007: case 0x008: case 0x020: case 0x021: case 0x110: guest->GuestW = Window(task, (HANDLE)wParam); break;
    case 0x11F: guest->GuestL = (u16)(wParam >> 16) | (u32)AddHandle(task, (HANDLE)lParam, KindMenu, 0, 0) << 16; break;
    case 0x114: case 0x115: guest->GuestL = (u16)(wParam >> 16) | (u32)Window(task, (HANDLE)lParam) << 16; break;
    case 0x116: case 0x117: guest->GuestW = AddHandle(task, (HANDLE)wParam, KindMenu, 0, 0); break;
    case 0x030: guest->GuestW = AddHandle(task, (HANDLE)wParam, KindGdi, 0, 0); break;
    case 0x3B9: guest->GuestL = (u16)lParam; break;
    default:
        if (message >= 306 && message <= 312)
        {
            guest->Guest = 25; guest->GuestW = AddHandle(task, (HANDLE)wParam, KindDc, 0, 0);
            guest->GuestL = Window(task, (HANDLE)lParam) | (message - 306) << 16;
        }
    }
}

/* Win16TaskWindowHost.Procedure: delivers one native message to the class's Win16 procedure.
   Pointer messages get a copy in the local heap (CREATESTRUCT from the CreateWindow arguments,
   text, MINMAXINFO, WINDOWPOS, NCCALCSIZE_PARAMS, STYLESTRUCT), copied back unless the procedure
   forwarded the message unchanged to DefWindowProc. */
static i64 Deliver(Task *task, HANDLE window, u32 message, u64 wParam, i64 lParam, u32 classIndex, int dialog)
{
    if (task->Ending) return dialog ? 0 : ui_native_DefWindowProcW(window, message, wParam, lParam);
    u16 id = Window(task, window);
    GuiHandle *entry = HandleEntry(task, id, KindWindow);
    if (!entry) Fail(task, ExitAllocation);
    if (!entry->Class)
    {
        u32 extra = task->Classes[classIndex - 1].Extra;
        entry->Class = (u16)classIndex;
        if (extra && !(entry->Words = native_HeapAlloc(task->Heap, 8, extra))) Fail(task, ExitAllocation);
    }
    Delivery delivery = { task->Delivery, window, message, 0, wParam, lParam, 0, 0, 0 };
    ToGuest(task, message, wParam, lParam, &delivery);
    u32 form = message == 0x24 ? 1 : message == 0x46 || message == 0x47 ? 2 : message == 0x83 ? 3 : message == 0x7C || message == 0x7D ? 4 : 0;
    u32 size = message == 1 || message == 0x81 ? 34 : !lParam ? 0 : form == 1 ? 20 : form == 2 ? 14 : form == 3 ? (wParam ? 28 : 8) : form ? 8 : 0;
    const WCHAR *text = (message == 0x0C || message == 0x1A) && lParam ? (const WCHAR *)lParam : 0;
    if (text) { while (text[size]) size++; if (++size > 4096) Fail(task, ExitCompatibility); }
    u16 lease = size ? LocalAllocate(task, size, 0x40) : 0;
    u8 *native = (u8 *)lParam;
    if (size)
    {
        if (!lease) Fail(task, ExitAllocation);
        u8 *guest = Span(task, task->HeapSelector, lease, size, 2);
        delivery.GuestL = (u32)task->HeapSelector << 16 | lease;
        if (size == 34) { if (!task->CreateFrame) Fail(task, ExitCompatibility); memcpy(guest, Far(task, task->CreateFrame, 30, 1), 30); }
        else if (text) for (u32 index = 0; index < size; index++) guest[index] = (u8)text[index];
        else if (form == 2)
        {
            i64 after = *(i64 *)(native + 8);
            Put16(guest, Window(task, *(HANDLE *)native));
            Put16(guest + 2, after >= -2 && after <= 0 ? (u16)after : Window(task, (HANDLE)after));
            Narrow(guest + 4, native + 16, 4); Put16(guest + 12, Get32(native + 32));
        }
        else if (form == 4) memcpy(guest, native, 8);
        else Narrow(guest, native, form == 1 ? 10 : wParam ? 12 : 4);
    }
    task->Delivery = &delivery;
    u16 arguments[5] = { (u16)delivery.GuestL, (u16)(delivery.GuestL >> 16), delivery.GuestW, delivery.Guest, id };
    u32 result = Callback(task, task->Classes[classIndex - 1].Procedure, arguments, 5);
    task->Delivery = delivery.Outer;
    if (form && lease && !delivery.DefaultCalled)
    {
        const u8 *guest = Span(task, task->HeapSelector, lease, size, 1);
        if (form == 2) { Widen(native + 16, guest + 4, 4); Put32(native + 32, Get16(guest + 12)); }
        else if (form == 4) memcpy(native, guest, 8);
        else Widen(native, guest, form == 1 ? 10 : wParam ? 12 : 4);
    }
    if (lease) LocalFree(task, lease);
    if (message == 0x19 || (message >= 306 && message <= 312)) return (i64)Handle(task, (u16)result, KindGdi);
    if (message == 0x82) Forget(task, id);
    return dialog ? (i64)(u16)result : (i64)(i32)result;
}
static i64 WindowProcedure(HANDLE window, u32 message, u64 wParam, i64 lParam, Task *task, u32 classIndex)
{
    return Deliver(task, window, message, wParam, lParam, classIndex, 0);
}
static i64 DialogProcedure(HANDLE window, u32 message, u64 wParam, i64 lParam, Task *task, u32 classIndex)
{
    return Deliver(task, window, message, wParam, lParam, classIndex, 1);
}
/* A timer with a Win16 procedure calls it with the window, message, id and tick count. */
static void TimerProcedure(HANDLE window, u32 message, usize timer, u32 time, Task *task)
{
    u16 id = task->Ending ? 0 : Window(task, window);
    for (u32 index = 0; index < MaxTimers && !task->Ending; index++)
    {
        Timer *entry = &task->Timers[index];
        if (entry->Target && entry->Window == id && entry->Id == timer)
        {
            u16 arguments[5] = { (u16)time, (u16)(time >> 16), (u16)timer, (u16)message, id };
            Callback(task, entry->Target, arguments, 5);
            return;
        }
    }
}

/* Win16TaskWindowHost.FromGuest: Win16 message values as the native window takes them; text
   arguments are widened into text, and WM_GETTEXT and LB_GETTEXT write into it (GuestText). */
static u32 FromGuest(Task *task, HANDLE window, u32 message, u32 wParam, u32 lParam, WCHAR *text, u64 *nativeW, i64 *nativeL)
{
    WCHAR name[16];
    *nativeW = wParam; *nativeL = (i32)lParam;
    switch (message)
    {
    case 0x111: *nativeW = wParam | (lParam & 0xFFFF0000u); *nativeL = (i64)Handle(task, (u16)lParam, KindWindow); return message;
    case 0x030: *nativeW = (u64)Handle(task, wParam, KindGdi); return message;
    case 0x007: case 0x008: case 0x020: case 0x021: *nativeW = (u64)Handle(task, wParam, KindWindow); return message;
    case 0x00C: *nativeL = (i64)Text(task, lParam, text); return message;
    case 0x00D: *nativeW = wParam < 256 ? wParam : 256; *nativeL = (i64)text; return message;
    }
    if (message < 0x401 || message > 0x410) return message;
    ui_native_GetClassNameW(window, name, 16);
    if (message == 0x401 && SameName(name, "EDIT")) { *nativeW = (u64)(i64)(i16)lParam; *nativeL = (i16)(lParam >> 16); return 0xB1; }
    if (!SameName(name, "LISTBOX") || message == 0x404 || message == 0x406) return message;
    message -= 0x281;
    if (message == 0x180 || message == 0x181 || message == 0x18C || message == 0x18D || message == 0x18F) { *nativeW = (u64)(i64)(i16)wParam; *nativeL = (i64)Text(task, lParam, text); }
    if (message == 0x189)
    {
        if (ui_native_SendMessageW(window, 0x18A, wParam, 0) >= 256) Fail(task, ExitCompatibility);
        *nativeL = (i64)text;
    }
    return message;
}

/* After WM_GETTEXT or LB_GETTEXT: the count characters written into FromGuest's text, to the
   guest pointer with a NUL; an error count or a zero capacity writes nothing. */
static void GuestText(Task *task, u32 message, u64 capacity, i64 count, u32 pointer, const WCHAR *text)
{
    if ((message != 0x0D && message != 0x189) || count < 0 || (message == 0x0D && !capacity)) return;
    u8 *guest = Far(task, pointer, (u32)count + 1, 2);
    for (u32 index = 0; index < (u32)count; index++) guest[index] = text[index] < 256 ? (u8)text[index] : '?';
    guest[count] = 0;
}

/* A guest MSG as a native MSG: the native copy of a peeked message, or else its mapping. */
static const void *NativeMessage(Task *task, u32 pointer, u64 *message, WCHAR *text)
{
    const u8 *guest = Far(task, pointer, 18, 1);
    for (u32 index = 0; index < MaxQueued; index++) if (!memcmp(task->Queue[index].Guest, guest, 18)) return task->Queue[index].Native;
    HANDLE window = Handle(task, Get16(guest), KindWindow);
    message[0] = (u64)window;
    message[1] = FromGuest(task, window, Get16(guest + 2), Get16(guest + 4), Get32(guest + 6), text, &message[2], (i64 *)&message[3]);
    message[4] = Get32(guest + 10) | (u64)(u32)(i32)(i16)Get16(guest + 14) << 32;
    message[5] = (u32)(i32)(i16)Get16(guest + 16);
    return message;
}

static u32 FindClass(Task *task, const char *name)
{
    for (u32 index = 0; index < task->ClassCount; index++)
    {
        const char *known = task->Classes[index].Name;
        u32 at = 0;
        while (known[at] && (known[at] & ~0x20) == (name[at] & ~0x20)) at++;
        if (!known[at] && !name[at] && !task->Classes[index].Dialog) return index + 1;
    }
    return 0;
}
static u32 AddClass(Task *task, u32 procedure, u32 extra, u32 dialog)
{
    for (u32 index = 0; index < task->ClassCount; index++)
        if (dialog && task->Classes[index].Dialog && task->Classes[index].Procedure == procedure) return index + 1;
    if (task->ClassCount >= MaxClasses) Fail(task, ExitAllocation);
    WindowClass *entry = &task->Classes[task->ClassCount++];
    entry->Procedure = procedure; entry->Extra = (u16)extra; entry->Dialog = (u16)dialog;
    return task->ClassCount;
}

/* A resource of this task by type and name: a far pointer names it (case-insensitive), else the
   low word is its id. */
static const Resource *FindNamed(Task *task, u16 type, u32 name)
{
    const char *text = name >> 16 ? String(task, name) : 0;
    for (u32 index = 0; index < task->ChipsCount; index++)
    {
        const Resource *resource = &task->Resources[index];
        if (resource->Type != type) continue;
        if (!text ? !resource->IdName && resource->Id == (u16)name : resource->IdName != 0)
        {
            u32 at = 0;
            while (text && resource->IdName[at] && (resource->IdName[at] & ~0x20) == (text[at] & ~0x20)) at++;
            if (!text || (!resource->IdName[at] && !text[at])) return resource;
        }
    }
    return 0;
}

static u16 LoadMenuHandle(Task *task, u32 name);

static i32 Coordinate(u32 value) { return value == 0x8000 ? (i32)0x80000000u : (i16)value; }

/* Win16TaskWindowHost.Invoke: the USER exports that create windows and carry messages. */
u32 __win16_ui_window(Task *task, MachineState *state, u32 ordinal)
{
    u32 a[12] = { 0 }, result = 0, cleanup = 0, wide = 0;
    u64 message[6];
    WCHAR first[256], second[256];
    switch (ordinal)
    {
    case 57:
    {
        cleanup = Args(task, "l", a);
        const u8 *record = Far(task, a[0], 26, 1);
        u32 procedure = Get32(record + 2), name = Get32(record + 22), brush = Get16(record + 16);
        Resolve(task, procedure, 1);
        const char *text = String(task, name);
        if (FindClass(task, text) || Get16(record + 10) != task->Instance || (i16)Get16(record + 6) < 0 || (i16)Get16(record + 8) < 0
            || Length(text) >= sizeof task->Classes[0].Name)
            break;
        u32 index = AddClass(task, procedure, Get16(record + 8), 0);
        GuiHandle *background = HandleEntry(task, brush, KindGdi);
        u64 native[9] = { Get16(record), (u64)Thunk(task, (void *)WindowProcedure, index), (u64)Get16(record + 8) << 32,
            (u64)ui_native_GetModuleHandleW(0), (u64)Handle(task, Get16(record + 12), KindIcon), (u64)Handle(task, Get16(record + 14), KindCursor),
            background ? (u64)background->Native : brush <= 32 ? brush : (u64)Handle(task, brush, KindGdi), 0, (u64)Text(task, name, first) };
        result = ui_native_RegisterClassW(native);
        WindowClass *entry = &task->Classes[index - 1];
        if (result) { entry->Menu = Get32(record + 18); memcpy(entry->Name, text, Length(text) + 1); }
        else { native_HeapFree(task->Heap, 0, (void *)native[1]); task->ClassCount--; }
        break;
    }
    case 41:
    {
        cleanup = Args(task, "llluuuuuuul", a);
        if (a[9] != task->Instance) break;
        u32 selected = a[0] >> 16 ? FindClass(task, String(task, a[0])) : 0;
        int child = (a[2] & 0x40000000) != 0;
        /* A top-level window without a menu gets its class menu; the CreateWindow arguments are
           the callee's, so the loaded menu is stored there for the CREATESTRUCT copy. */
        if (!child && !a[8] && selected && task->Classes[selected - 1].Menu)
            WriteWord(task, state->SS, (u16)(state->SP + 4 + 6), (u16)(a[8] = LoadMenuHandle(task, task->Classes[selected - 1].Menu)));
        HANDLE menu = child ? (HANDLE)(usize)(u16)a[8] : Handle(task, a[8], KindMenu), parent = Handle(task, a[7], KindWindow);
        u32 frame = task->CreateFrame;
        task->CreateFrame = (u32)state->SS << 16 | (u16)(state->SP + 4);
        HANDLE native = ui_native_CreateWindowExW(0, Text(task, a[0], first), Text(task, a[1], second), a[2], Coordinate(a[3]),
            Coordinate(a[4]), Coordinate(a[5]), Coordinate(a[6]), parent, menu, ui_native_GetModuleHandleW(0), 0);
        task->CreateFrame = frame;
        result = Window(task, native);
        if (result)
        {
            task->Handles[result].Owned = 1; task->Handles[result].Parent = (u16)a[7];
            if (!child && a[8]) task->Handles[a[8]].Parent = (u16)result;
        }
        break;
    }
    case 133: case 134:
    {
        cleanup = Args(task, ordinal == 133 ? "us" : "usu", a);
        HANDLE window = Handle(task, a[0], KindWindow);
        GuiHandle *entry = HandleEntry(task, a[0], KindWindow);
        i16 index = (i16)a[1];
        if (!entry || !entry->Class) break;
        if (index >= 0)
        {
            if (index + 2 > task->Classes[entry->Class - 1].Extra) break;
            result = Get16(entry->Words + index);
            if (ordinal == 134) Put16(entry->Words + index, a[2]);
        }
        else if (index == -6) result = task->Instance;
        else if (index == -8) result = Window(task, ordinal == 133 ? ui_native_GetParent(window) : ui_native_SetParent(window, Handle(task, a[2], KindWindow)));
        else if (index == -12) result = (u16)(ordinal == 133 ? ui_native_GetWindowLongW(window, -12) : ui_native_SetWindowLongW(window, -12, (u16)a[2]));
        break;
    }
    case 66:
        cleanup = Args(task, "u", a);
        result = AddHandle(task, ui_native_GetDC(Handle(task, a[0], KindWindow)), KindDc, 0, (u16)a[0]);
        break;
    case 68:
    {
        cleanup = Args(task, "uu", a);
        GuiHandle *lease = HandleEntry(task, a[1], KindDc);
        HANDLE window = Handle(task, a[0], KindWindow);
        if (lease && !lease->Owned && lease->Parent == a[0] && (result = ui_native_ReleaseDC(window, lease->Native))) Forget(task, a[1]);
        break;
    }
    case 39: case 40:
    {
        cleanup = Args(task, "ul", a);
        u8 *guest = Far(task, a[1], 32, ordinal == 39 ? 2 : 1);
        HANDLE window = Handle(task, a[0], KindWindow);
        Paint *paint = 0;
        for (u32 index = 0; index < MaxPaints; index++) if (task->Paints[index].Guest == a[1]) paint = &task->Paints[index];
        if (ordinal == 40)
        {
            if (paint && paint->Window == window && (result = ui_native_EndPaint(window, paint->Native))) { Forget(task, paint->Dc); paint->Guest = 0; }
            break;
        }
        if (paint) Fail(task, ExitCompatibility);
        for (u32 index = 0; index < MaxPaints && !paint; index++) if (!task->Paints[index].Guest) paint = &task->Paints[index];
        if (!paint) Fail(task, ExitAllocation);
        memset(paint->Native, 0, sizeof paint->Native);
        HANDLE dc = ui_native_BeginPaint(window, paint->Native);
        if (!dc) break;
        if (!(result = AddHandle(task, dc, KindDc, 0, (u16)a[0]))) { ui_native_EndPaint(window, paint->Native); break; }
        memset(guest, 0, 32);
        Put16(guest, result); Put16(guest + 2, Get32(paint->Native + 8) != 0); Narrow(guest + 4, paint->Native + 12, 4);
        Put16(guest + 12, Get32(paint->Native + 28) != 0); Put16(guest + 14, Get32(paint->Native + 32) != 0);
        paint->Guest = a[1]; paint->Window = window; paint->Dc = (u16)result;
        break;
    }
    case 107:
    {
        cleanup = Args(task, "uuul", a);
        HANDLE window = Handle(task, a[0], KindWindow);
        Delivery *current = task->Delivery;
        wide = 1;
        if (current && current->Window == window && current->Guest == a[1] && current->GuestW == a[2] && current->GuestL == a[3])
        {
            current->DefaultCalled = 1;
            i64 raw = ui_native_DefWindowProcW(window, current->Message, current->WParam, current->LParam);
            result = current->Guest == 0x19 ? AddHandle(task, (HANDLE)raw, KindGdi, 0, 0) : (u32)raw;
            break;
        }
        u64 wParam; i64 lParam;
        u32 native = FromGuest(task, window, a[1], a[2], a[3], first, &wParam, &lParam);
        result = (u32)ui_native_DefWindowProcW(window, native, wParam, lParam);
        GuestText(task, native, wParam, (i32)result, a[3], first);
        break;
    }
    case 101: case 110: case 111:
    {
        u32 item = ordinal == 101;
        cleanup = Args(task, item ? "usuul" : "uuul", a);
        HANDLE window = Handle(task, a[0], KindWindow);
        if (item) window = ui_native_GetDlgItem(window, (i16)a[1]);
        u64 wParam; i64 lParam;
        u32 native = FromGuest(task, window, a[item + 1], a[item + 2], a[item + 3], first, &wParam, &lParam);
        if (ordinal == 110 && (native == 12 || native == 13)) Fail(task, ExitCompatibility);
        i64 raw = ordinal == 110 ? ui_native_PostMessageW(window, native, wParam, lParam) : ui_native_SendMessageW(window, native, wParam, lParam);
        if (ordinal != 110) GuestText(task, native, wParam, raw, a[item + 3], first);
        result = native == 0x31 ? AddHandle(task, (HANDLE)raw, KindGdi, 0, 0) : (u32)raw;
        wide = ordinal != 110;
        break;
    }
    case 109:
    {
        cleanup = Args(task, "luuuu", a);
        Far(task, a[0], 18, 2);
        result = ui_native_PeekMessageW(message, Handle(task, a[1], KindWindow), a[2], a[3], a[4]);
        if (!result) break;
        Delivery values;
        ToGuest(task, (u32)message[1], message[2], (i64)message[3], &values);
        u8 *guest = Far(task, a[0], 18, 2);
        Put16(guest, Window(task, (HANDLE)message[0])); Put16(guest + 2, values.Guest); Put16(guest + 4, values.GuestW);
        Put32(guest + 6, values.GuestL); Put32(guest + 10, (u32)message[4]); Put16(guest + 14, (u32)(message[4] >> 32)); Put16(guest + 16, (u32)message[5]);
        Queued *queued = &task->Queue[task->QueueNext++ % MaxQueued];
        memcpy(queued->Guest, guest, 18); memcpy(queued->Native, message, sizeof message);
        break;
    }
    case 113: case 114: case 178:
    {
        cleanup = Args(task, ordinal == 178 ? "uul" : "l", a);
        const void *native = NativeMessage(task, a[ordinal == 178 ? 2 : 0], message, first);
        result = ordinal == 178 ? (u32)ui_native_TranslateAcceleratorW(Handle(task, a[0], KindWindow), Handle(task, a[1], KindAccelerator), native)
            : ordinal == 113 ? (u32)ui_native_TranslateMessage(native) : (u32)ui_native_DispatchMessageW(native);
        wide = ordinal == 114;
        break;
    }
    case 10:
    {
        cleanup = Args(task, "uuul", a);
        HANDLE window = Handle(task, a[0], KindWindow);
        if (a[3]) Resolve(task, a[3], 1);
        usize timer = ui_native_SetTimer(window, a[1], a[2], a[3] ? task->TimerThunk : 0);
        if (timer > 0xFFFF) { ui_native_KillTimer(window, timer); timer = 0; }
        result = (u32)timer;
        for (u32 index = 0; index < MaxTimers && timer && a[3]; index++)
        {
            Timer *entry = &task->Timers[index];
            if (!entry->Target || (entry->Window == a[0] && entry->Id == timer))
            {
                entry->Window = (u16)a[0]; entry->Id = (u16)timer; entry->Target = a[3];
                timer = 0;
            }
        }
        if (timer && a[3]) Fail(task, ExitAllocation);
        break;
    }
    case 12:
        cleanup = Args(task, "uu", a);
        result = ui_native_KillTimer(Handle(task, a[0], KindWindow), a[1]);
        for (u32 index = 0; index < MaxTimers && result; index++)
            if (task->Timers[index].Window == a[0] && task->Timers[index].Id == a[1]) task->Timers[index].Target = 0;
        break;
    case 87:
    {
        cleanup = Args(task, "ulul", a);
        if (a[0] != task->Instance) break;
        const Resource *resource = FindNamed(task, 5, a[1]);
        if (!resource) { result = 0xFFFF; break; }
        Resolve(task, a[3], 1);
        u8 *thunk = Thunk(task, (void *)DialogProcedure, AddClass(task, a[3], 30, 1));
        result = (u16)ui_native_DialogBoxIndirectParamW(ui_native_GetModuleHandleW(0), resource->Converted, Handle(task, a[2], KindWindow), thunk, 0);
        native_HeapFree(task->Heap, 0, thunk);
        break;
    }
    default: Fail(task, ExitCompatibility);
    }
    state->AX = (u16)result;
    if (wide) state->DX = (u16)(result >> 16);
    return cleanup;
}

/* The table-driven GUI exports (Win16TaskGui, Win16GuiPlans.json): each plan's argument roles
   are s signed word, u word, l dword, t text, h window, H window or null, w owned window, d DC,
   D DC or null, o owned DC, g GDI object, b owned GDI object, m menu, C cursor or null; its
   result is v none, u word, l dword, x MulDiv, or a handle role whose native result is
   recorded. An argument handle that does not map skips the call and gives the plan's failure.
   Release names the argument whose id is dropped after a nonzero result. */
typedef struct Plan { u8 Module; u16 Ordinal; char Roles[12], Result; i8 Release; u32 Failure; } Plan;
static const Plan Plans[] = {
    { 2, 18, "h", 'h', -1, 0 }, { 2, 19, "", 'v', -1, 0 }, { 2, 22, "H", 'h', -1, 0 }, { 2, 31, "h", 'u', -1, 0 },
    { 2, 34, "hu", 'u', -1, 0 }, { 2, 37, "ht", 'v', -1, 0 }, { 2, 42, "hs", 'u', -1, 0 }, { 2, 69, "C", 'c', -1, 0 },
    { 2, 91, "hs", 'h', -1, 0 }, { 2, 104, "u", 'v', -1, 0 }, { 2, 106, "s", 'u', -1, 0 }, { 2, 124, "h", 'v', -1, 0 },
    { 2, 154, "muu", 'u', -1, 0xFFFF }, { 2, 155, "muu", 'u', -1, 0xFFFF }, { 2, 159, "ms", 'm', -1, 0 }, { 2, 160, "h", 'v', -1, 0 },
    { 2, 53, "w", 'u', 0, 0 }, { 3, 1, "dl", 'l', -1, 0x80000000u }, { 3, 2, "ds", 'u', -1, 0 }, { 3, 9, "dl", 'l', -1, 0x80000000u },
    { 3, 29, "dssssl", 'u', -1, 0 }, { 3, 34, "dssssDssl", 'u', -1, 0 }, { 3, 35, "dssssDssssl", 'u', -1, 0 }, { 3, 45, "dg", 'g', -1, 0 },
    { 3, 52, "D", 'o', -1, 0 }, { 3, 80, "ds", 'u', -1, 0 }, { 3, 87, "s", 'g', -1, 0 }, { 3, 128, "sss", 'x', -1, 0xFFFF },
    { 3, 68, "o", 'u', 0, 0 }, { 3, 69, "b", 'u', 0, 0 },
};
typedef u64 (*Native11)(u64, u64, u64, u64, u64, u64, u64, u64, u64, u64, u64);
static void *PlanFunction(u32 index)
{
    switch (index)
    {
    case 0: return gui_native_SetCapture; case 1: return gui_native_ReleaseCapture; case 2: return gui_native_SetFocus;
    case 3: return gui_native_IsIconic; case 4: return gui_native_EnableWindow; case 5: return gui_native_SetWindowTextW;
    case 6: return gui_native_ShowWindow; case 7: return gui_native_SetCursor; case 8: return gui_native_GetDlgItem;
    case 9: return gui_native_MessageBeep; case 10: return gui_native_GetKeyState; case 11: return gui_native_UpdateWindow;
    case 12: return gui_native_CheckMenuItem; case 13: return gui_native_EnableMenuItem; case 14: return gui_native_GetSubMenu;
    case 15: return gui_native_DrawMenuBar; case 16: return gui_native_DestroyWindow; case 17: return gui_native_SetBkColor;
    case 18: return gui_native_SetBkMode; case 19: return gui_native_SetTextColor; case 20: return gui_native_PatBlt;
    case 21: return gui_native_BitBlt; case 22: return gui_native_StretchBlt; case 23: return gui_native_SelectObject;
    case 24: return gui_native_CreateCompatibleDC; case 25: return gui_native_GetDeviceCaps; case 26: return gui_native_GetStockObject;
    case 27: return gui_native_MulDiv; case 28: return gui_native_DeleteDC; default: return gui_native_DeleteObject;
    }
}
static u16 RoleKind(char role)
{
    switch (role | 0x20)
    {
    case 'h': case 'w': return KindWindow;
    case 'd': case 'o': return KindDc;
    case 'm': return KindMenu;
    case 'c': return KindCursor;
    default: return KindGdi;
    }
}

/* Win16TaskGui.Invoke, with GetTickCount (USER.13) and GetSystemMetrics (USER.179); module 2 is
   USER and 3 GDI. */
u32 __win16_gui_scalar(Task *task, MachineState *state, u32 module, u32 ordinal)
{
    u32 a[12], index = 0, complete = 1;
    u64 native[11] = { 0 };
    WCHAR text[256];
    if (module == 2 && ordinal == 13) { Result32(task, ui_native_GetTickCount()); return 0; }
    if (module == 2 && ordinal == 179) { Result16(task, (u16)ui_native_GetSystemMetrics((i16)Word(task, 0))); return 2; }
    while (index < sizeof Plans / sizeof Plans[0] && (Plans[index].Module != module || Plans[index].Ordinal != ordinal)) index++;
    if (index == sizeof Plans / sizeof Plans[0]) Fail(task, ExitCompatibility);
    const Plan *plan = &Plans[index];
    u32 cleanup = Args(task, plan->Roles, a), result = plan->Failure;
    for (u32 at = 0; plan->Roles[at] && complete; at++)
    {
        char role = plan->Roles[at];
        GuiHandle *entry = HandleEntry(task, a[at], RoleKind(role));
        if (role == 's') native[at] = (u64)(i64)(i16)a[at];
        else if (role == 'u' || role == 'l') native[at] = a[at];
        else if (role == 't') native[at] = (u64)Text(task, a[at], text);
        else if (!a[at] && (role == 'H' || role == 'D' || role == 'C')) native[at] = 0;
        else if (entry && ((role != 'o' && role != 'w' && role != 'b') || entry->Owned)) native[at] = (u64)entry->Native;
        else complete = 0;
    }
    if (complete)
    {
        u64 raw = ((Native11)PlanFunction(index))(native[0], native[1], native[2], native[3], native[4], native[5], native[6],
            native[7], native[8], native[9], native[10]);
        char kind = plan->Result;
        if (module == 3 && ordinal == 80 && native[1] == 24 && (i32)raw == -1) raw = 32767;
        if (kind == 'x') result = (i32)raw < -32768 || (i32)raw > 32767 ? 0xFFFF : (u16)raw;
        else if (kind != 'u' && kind != 'l' && kind != 'v')
        {
            result = AddHandle(task, (HANDLE)raw, RoleKind(kind), kind == 'o', plan->Module == 2 && (ordinal == 91 || ordinal == 159) ? (u16)a[0] : 0);
            if (kind == 'o' && raw && !result) gui_native_DeleteDC((HANDLE)raw);
        }
        else result = (u32)raw;
        if (plan->Release >= 0 && (u32)raw) Forget(task, a[(u32)plan->Release]);
    }
    if (plan->Result != 'v') { state->AX = (u16)result; if (plan->Result == 'l') state->DX = (u16)(result >> 16); }
    return cleanup;
}

/* Win16TaskGraphics: CreateFontIndirect (57), GetObject (82), GetTextMetrics (93) and
   SetDIBitsToDevice (443). */
static u32 Graphics(Task *task, u32 ordinal)
{
    u32 a[12], result = 0, cleanup;
    u8 native[92] = { 0 };
    if (ordinal != 57 && ordinal != 82 && ordinal != 93 && ordinal != 443) Fail(task, ExitCompatibility);
    if (ordinal == 57)
    {
        cleanup = Args(task, "l", a);
        const u8 *font = Far(task, a[0], 50, 1);
        Widen(native, font, 5);
        memcpy(native + 20, font + 10, 8);
        for (u32 index = 0; index < 31 && font[18 + index]; index++) Put16(native + 28 + index * 2, font[18 + index]);
        HANDLE object = ui_native_CreateFontIndirectW(native);
        if (!(result = AddHandle(task, object, KindGdi, 1, 0)) && object) ui_native_DeleteObject(object);
    }
    else if (ordinal == 82)
    {
        cleanup = Args(task, "usl", a);
        i16 length = (i16)a[1];
        if (length > 0) Far(task, a[2], (u32)length, 2);
        HANDLE object = Lenient(task, a[0], KindGdi);
        i32 type = object ? ui_native_GetObjectType(object) : 0;
        if (type == 7 && length >= 14 && ui_native_GetObjectW(object, 32, native))
        {
            u8 *guest = Far(task, a[2], 14, 2);
            for (u32 index = 0; index < 4; index++) if ((i32)Get32(native + index * 4) != (i16)Get32(native + index * 4)) Fail(task, ExitCompatibility);
            memset(guest, 0, 14); Narrow(guest, native, 4); guest[8] = native[16]; guest[9] = native[18];
            result = 14;
        }
        else if (type == 6 && length >= 50 && ui_native_GetObjectW(object, 92, native))
        {
            u8 *guest = Far(task, a[2], 50, 2);
            memset(guest, 0, 50); Narrow(guest, native, 5); memcpy(guest + 10, native + 20, 8);
            for (u32 index = 0; index < 31 && Get16(native + 28 + index * 2); index++) guest[18 + index] = native[28 + index * 2];
            result = 50;
        }
    }
    else if (ordinal == 93)
    {
        cleanup = Args(task, "ul", a);
        u8 *guest = Far(task, a[1], 31, 2);
        HANDLE dc = Lenient(task, a[0], KindDc);
        if (dc && ui_native_GetTextMetricsA(dc, native))
        {
            Narrow(guest, native, 8); memcpy(guest + 16, native + 48, 3); memcpy(guest + 19, native + 44, 4);
            guest[23] = native[51]; guest[24] = native[52]; Narrow(guest + 25, native + 32, 3);
            result = 1;
        }
    }
    else
    {
        cleanup = Args(task, "ussuussuullu", a);
        HANDLE dc = Lenient(task, a[0], KindDc);
        if (dc)
        {
            const u8 *header = Far(task, a[10], 40, 1);
            i32 width = (i32)Get32(header + 4);
            u32 depth = Get16(header + 14), compression = Get32(header + 16), used = Get32(header + 32);
            u32 colors = used ? used : depth <= 8 ? 1u << depth : 0;
            if (Get32(header) != 40 || width <= 0 || Get16(header + 12) != 1 || (compression != 0 && compression != 3) || colors > 256
                || (depth != 1 && depth != 4 && depth != 8 && depth != 16 && depth != 24 && depth != 32))
                Fail(task, ExitCompatibility);
            u32 info = 40 + (compression == 3 ? 12 : 0) + colors * (a[11] == 1 ? 2 : 4);
            u64 rows = ((u64)width * depth + 31) / 32 * 4 * a[8];
            if (rows > 0x10000) Fail(task, ExitCompatibility);
            result = (u32)ui_native_SetDIBitsToDevice(dc, (i16)a[1], (i16)a[2], a[3], a[4], (i16)a[5], (i16)a[6], a[7], a[8],
                Far(task, a[9], (u32)rows, 1), Far(task, a[10], info, 1), a[11]);
        }
    }
    Result16(task, result);
    return cleanup;
}

static void Emit(Task *task, char *out, u32 *length, char value)
{
    if (*length >= 1023) Fail(task, ExitCompatibility);
    out[(*length)++] = value;
}
/* wsprintf (USER.420), cdecl: the output and format far pointers, then the variable arguments.
   Flags - 0 #, width, precision, h and l, and s c d i u x X conversions; the output with its NUL
   stays within 1024 bytes. Returns the length without the NUL. */
/* Kept out of line: with the caller's buffers the frame would pass one 4 KB guard page, and the
   payload has no stack probes. */
static __attribute__((noinline)) u32 Format(Task *task)
{
    char out[1024], value[1100];
    u32 length = 0, cursor = 8;
    for (const char *format = String(task, Dword(task, 4)); *format; format++)
    {
        if (*format != '%') { Emit(task, out, &length, *format); continue; }
        if (*++format == '%') { Emit(task, out, &length, '%'); continue; }
        int left = 0, zero = 0, alternate = 0, precision = -1;
        u32 width = 0, count = 0;
        for (;; format++)
            if (*format == '-') left = 1; else if (*format == '0') zero = 1; else if (*format == '#') alternate = 1; else break;
        for (; *format >= '0' && *format <= '9'; format++) if ((width = width * 10 + (u32)(*format - '0')) > 1023) Fail(task, ExitCompatibility);
        if (*format == '.')
            for (precision = 0, format++; *format >= '0' && *format <= '9'; format++)
                if ((precision = precision * 10 + *format - '0') > 1023) Fail(task, ExitCompatibility);
        int wide = *format == 'l', narrow = *format == 'h';
        if (wide || narrow) format++;
        char conversion = *format;
        const char *source = value;
        if (conversion == 's' || conversion == 'S')
        {
            u32 address = narrow ? (u32)task->State.DS << 16 | Word(task, cursor) : Dword(task, cursor);
            cursor += narrow ? 2 : 4;
            source = address ? String(task, address) : "(null)";
            count = Length(source);
            if (precision >= 0 && count > (u32)precision) count = (u32)precision;
        }
        else if (conversion == 'c' || conversion == 'C') { value[0] = (char)Word(task, cursor); cursor += 2; count = 1; }
        else if (conversion == 'd' || conversion == 'i' || conversion == 'u' || conversion == 'x' || conversion == 'X')
        {
            u32 raw = wide ? Dword(task, cursor) : Word(task, cursor), base = conversion == 'x' || conversion == 'X' ? 16 : 10;
            cursor += wide ? 4 : 2;
            int negative = (conversion == 'd' || conversion == 'i') && (wide ? (i32)raw < 0 : (i16)raw < 0);
            u32 magnitude = negative ? (u32)-(wide ? (i32)raw : (i16)raw) : raw, digits = 0;
            char reversed[16];
            do { u32 digit = magnitude % base; reversed[digits++] = (char)(digit < 10 ? '0' + digit : (conversion == 'x' ? 'a' : 'A') + digit - 10); magnitude /= base; } while (magnitude);
            if (negative) value[count++] = '-';
            if (alternate && base == 16 && raw) { value[count++] = '0'; value[count++] = conversion; }
            for (; (i32)digits < precision; precision--) value[count++] = '0';
            while (digits) value[count++] = reversed[--digits];
        }
        else Fail(task, ExitCompatibility);
        u32 pad = width > count ? width - count : 0;
        char fill = zero && precision < 0 && !left ? '0' : ' ';
        u32 at = fill == '0' && source == value && count && value[0] == '-';
        if (at) Emit(task, out, &length, '-');
        for (; !left && pad; pad--) Emit(task, out, &length, fill);
        for (; at < count; at++) Emit(task, out, &length, source[at]);
        for (; pad; pad--) Emit(task, out, &length, ' ');
    }
    out[length] = 0;
    u32 target = Dword(task, 0);
    memcpy(Far(task, target, length + 1, 2), out, length + 1);
    return length;
}

/* Win16TaskUserStructures.Invoke: the USER exports that carry structures and text; GDI calls
   (module 3) are Win16TaskGraphics'. */
u32 __win16_ui_structure(Task *task, MachineState *state, u32 module, u32 ordinal)
{
    if (module == 3) return Graphics(task, ordinal);
    u32 a[8] = { 0 }, result = 0, cleanup = 0, wide = 0;
    i32 rect[4], clip[4];
    WCHAR first[1024], second[256];
    switch (ordinal)
    {
    case 1:
    {
        cleanup = Args(task, "ullu", a);
        HANDLE parent = Lenient(task, a[0], KindWindow);
        if (!a[0] || parent) result = (u32)ui_native_MessageBoxW(parent, Text(task, a[1], first), Text(task, a[2], second), a[3]);
        break;
    }
    case 5:
    {
        u64 message[6];
        cleanup = Args(task, "u", a);
        if (a[0] == task->Instance) { ui_native_PeekMessageW(message, 0, 0, 0, 0); result = 1; }
        break;
    }
    case 6: cleanup = Args(task, "s", a); ui_native_PostQuitMessage((i16)a[0]); break;
    case 15: result = ui_native_GetTickCount(); wide = 1; break;
    case 33:
    {
        cleanup = Args(task, "ul", a);
        Far(task, a[1], 8, 2);
        HANDLE window = Lenient(task, a[0], KindWindow);
        if (window && ui_native_GetClientRect(window, rect)) Narrow(Far(task, a[1], 8, 2), (u8 *)rect, 4);
        break;
    }
    case 61:
    {
        cleanup = Args(task, "ussll", a);
        HANDLE window = Lenient(task, a[0], KindWindow);
        i32 *scroll = Rect(task, a[3], rect), *bound = Rect(task, a[4], clip);
        if (window) ui_native_ScrollWindow(window, (i16)a[1], (i16)a[2], scroll, bound);
        break;
    }
    case 78:
    {
        cleanup = Args(task, "lss", a);
        u8 *guest = Far(task, a[0], 8, 2);
        Put16(guest, Get16(guest) - a[1]); Put16(guest + 2, Get16(guest + 2) - a[2]);
        Put16(guest + 4, Get16(guest + 4) + a[1]); Put16(guest + 6, Get16(guest + 6) + a[2]);
        break;
    }
    case 85:
    {
        cleanup = Args(task, "ulslu", a);
        Far(task, a[3], 8, 2);
        HANDLE dc = Lenient(task, a[0], KindDc);
        WCHAR *text = Wide(task, a[1], (i16)a[2] < 0 ? -1 : (i16)a[2], first, 1024);
        Rect(task, a[3], rect);
        u32 count = 0;
        while (text[count]) count++;
        if (dc) { result = (u32)ui_native_DrawTextW(dc, text, (i32)count, rect, a[4]); Narrow(Far(task, a[3], 8, 2), (u8 *)rect, 4); }
        break;
    }
    case 88:
    {
        cleanup = Args(task, "us", a);
        HANDLE window = Lenient(task, a[0], KindWindow);
        if (window) result = ui_native_EndDialog(window, (i16)a[1]);
        break;
    }
    case 92:
    {
        cleanup = Args(task, "usl", a);
        HANDLE window = Lenient(task, a[0], KindWindow);
        WCHAR *text = Text(task, a[2], second);
        if (window) ui_native_SetDlgItemTextW(window, (i16)a[1], text);
        break;
    }
    case 93:
    {
        cleanup = Args(task, "uslu", a);
        u32 capacity = a[3];
        if (capacity) Far(task, a[2], capacity, 2);
        HANDLE window = Lenient(task, a[0], KindWindow);
        if (!window || !capacity) break;
        WCHAR *buffer = native_HeapAlloc(task->Heap, 0, capacity * 2);
        if (!buffer) Fail(task, ExitAllocation);
        u32 count = ui_native_GetDlgItemTextW(window, (i16)a[1], buffer, (i32)capacity);
        if (count >= capacity) Fail(task, ExitCompatibility);
        u8 *guest = Far(task, a[2], capacity, 2);
        for (u32 index = 0; index < count; index++) guest[index] = buffer[index] < 256 ? (u8)buffer[index] : '?';
        guest[count] = 0;
        native_HeapFree(task->Heap, 0, buffer);
        result = count;
        break;
    }
    case 95:
    {
        cleanup = Args(task, "uslu", a);
        if (a[2]) Far(task, a[2], 2, 2);
        HANDLE window = Lenient(task, a[0], KindWindow);
        i32 success = 0;
        i32 value = window ? (i32)ui_native_GetDlgItemInt(window, (i16)a[1], &success, (i32)a[3]) : 0;
        int valid = success && value >= (a[3] ? -32768 : 0) && value <= (a[3] ? 32767 : 65535);
        if (a[2]) Put16(Far(task, a[2], 2, 2), valid);
        if (valid) result = (u16)value;
        break;
    }
    case 102:
        cleanup = Args(task, "llu", a);
        Far(task, a[0], 8, 2);
        if ((result = ui_native_AdjustWindowRect(Rect(task, a[0], rect), a[1], (u16)a[2]))) Narrow(Far(task, a[0], 8, 2), (u8 *)rect, 4);
        break;
    case 125: case 127:
    {
        cleanup = Args(task, ordinal == 125 ? "ulu" : "ul", a);
        HANDLE window = Lenient(task, a[0], KindWindow);
        i32 *area = Rect(task, a[1], rect);
        if (!a[0] || window) { if (ordinal == 125) ui_native_InvalidateRect(window, area, (u16)a[2]); else ui_native_ValidateRect(window, area); }
        break;
    }
    case 411:
    {
        cleanup = Args(task, "uuul", a);
        HANDLE menu = Lenient(task, a[0], KindMenu);
        usize item = a[1] & 0x10 ? (usize)Lenient(task, a[2], KindMenu) : (u16)a[2];
        const void *data = a[1] & 4 ? (const void *)Lenient(task, a[3] & 0xFFFF, KindGdi) : a[1] & 0x100 ? (const void *)(usize)a[3] : Text(task, a[3], second);
        if (menu && (!(a[1] & 0x10) || item)) result = ui_native_AppendMenuW(menu, (u16)a[1], item, data);
        break;
    }
    case 420: result = Format(task); break;
    case 483:
    {
        cleanup = Args(task, "uulu", a);
        i32 value = 0;
        if (a[0] == 22)
        {
            Far(task, a[2], 2, 2);
            if ((result = ui_native_SystemParametersInfoW(22, (u16)a[1], &value, (u16)a[3])))
            {
                if (value < 0 || value > 0xFFFF) Fail(task, ExitCompatibility);
                Put16(Far(task, a[2], 2, 2), (u32)value);
            }
        }
        else if (a[0] == 23 && !a[2]) result = ui_native_SystemParametersInfoW(23, (u16)a[1], 0, (u16)a[3]);
        else Fail(task, ExitCompatibility);
        break;
    }
    default: Fail(task, ExitCompatibility);
    }
    state->AX = (u16)result;
    if (wide) state->DX = (u16)(result >> 16);
    return cleanup;
}

static u16 LoadMenuHandle(Task *task, u32 name)
{
    const Resource *resource = FindNamed(task, 4, name);
    if (resource && (resource->Length < 4 || Get16(resource->Data))) Fail(task, ExitCompatibility);
    HANDLE menu = resource ? ResourceMenu(resource) : 0;
    u16 result = AddHandle(task, menu, KindMenu, 1, 0);
    if (menu && !result) ui_native_DestroyMenu(menu);
    return result;
}

/* Win16TaskGuiResources: LoadMenu (150), LoadCursor (173), LoadIcon (174), LoadBitmap (175) and
   LoadAccelerators (177) from this task's resources; LoadCursor and LoadIcon with no instance
   load system objects, which the task does not own. */
u32 __win16_ui_resource(Task *task, MachineState *state, u32 ordinal)
{
    u32 a[2], result = 0, cleanup = Args(task, "ul", a);
    WCHAR name[256];
    (void)state;
    if (ordinal == 150) { Result16(task, a[0] && a[0] != task->Instance ? 0 : LoadMenuHandle(task, a[1])); return cleanup; }
    u16 kind = ordinal == 173 ? KindCursor : ordinal == 174 ? KindIcon : ordinal == 175 ? KindGdi : KindAccelerator;
    HANDLE native = 0;
    if (ordinal != 173 && ordinal != 174 && ordinal != 175 && ordinal != 177) Fail(task, ExitCompatibility);
    if (!a[0] && kind != KindGdi && kind != KindAccelerator)
    {
        WCHAR *text = Text(task, a[1], name);
        Result16(task, AddHandle(task, ordinal == 173 ? ui_native_LoadCursorW(0, text) : ui_native_LoadIconW(0, text), kind, 0, 0));
        return cleanup;
    }
    const Resource *resource = a[0] && a[0] != task->Instance ? 0 : FindNamed(task, kind == KindCursor ? 12 : kind == KindIcon ? 14 : kind == KindGdi ? 2 : 9, a[1]);
    if (resource && kind == KindGdi) native = ResourceBitmap(resource);
    else if (resource && kind == KindAccelerator) native = resource->ConvertedLength ? ui_native_CreateAcceleratorTableW(resource->Converted, (i32)(resource->ConvertedLength / 6)) : 0;
    else if (resource && resource->Length >= 20) native = GroupImage(task, resource, 0);
    if (native && !(result = AddHandle(task, native, kind, 1, 0)))
    {
        if (kind == KindGdi) ui_native_DeleteObject(native);
        else if (kind == KindAccelerator) ui_native_DestroyAcceleratorTable(native);
        else if (kind == KindIcon) ui_native_DestroyIcon(native);
        else ui_native_DestroyCursor(native);
    }
    Result16(task, result);
    return cleanup;
}

void __win16_install_windows_ui(Task *task)
{
    task->Instance = task->State.DS;
    task->TimerThunk = Thunk(task, (void *)TimerProcedure, 0);
}

/* The task's windows go before its heap does, with no Win16 code run for their messages. */
static void CloseWindows(Task *task)
{
    task->Ending = 1;
    for (u32 id = 1; id < MaxHandles; id++)
        if (task->Handles[id].Kind == KindWindow && task->Handles[id].Owned) ui_native_DestroyWindow(task->Handles[id].Native);
}
