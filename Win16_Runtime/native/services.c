/* __win16_import_dispatch and the service exports. An import stub loads the module (1 KERNEL,
   2 USER, 3 GDI, 4 WEP4UTIL) and the ordinal and jumps here with the task and the state; the
   far return address sits at SS:SP and the Pascal arguments above it, the last one lowest. Each
   service leaves its result in AX (DX:AX for 32 bits) and returns its argument bytes. */
static u16 Word(Task *task, u32 at) { return ReadWord(task, task->State.SS, (u16)(task->State.SP + 4 + at)); }
static u32 Dword(Task *task, u32 at) { return __win16_read_dword(task, task->State.SS, (u16)(task->State.SP + 4 + at)); }
static void Result16(Task *task, u32 value) { task->State.AX = (u16)value; }
static void Result32(Task *task, u32 value) { task->State.AX = (u16)value; task->State.DX = (u16)(value >> 16); }

/* A far pointer's NUL-terminated string, checked to end inside its segment; null gives 0. */
static const char *String(Task *task, u32 pointer)
{
    if (!pointer) return 0;
    Segment *segment = FindSegment(task, pointer >> 16);
    u32 offset = pointer & 0xFFFF;
    if (!segment || !(segment->Flags & 1)) Fail(task, ExitCompatibility);
    for (u32 at = offset; at < segment->Limit; at++)
        if (!segment->Base[at]) return (const char *)segment->Base + offset;
    Fail(task, ExitCompatibility);
}
static u32 Length(const char *text) { u32 length = 0; while (text[length]) length++; return length; }

/* Names resolve beside the executable; rooted or drive names and ".." are refused, as the
   managed file and profile services refuse paths outside the program directory. */
static const char *TaskPath(Task *task, const char *name)
{
    u32 length = Length(task->Directory);
    if (!name[0] || name[0] == '\\' || name[0] == '/' || (name[0] && name[1] == ':')) Fail(task, ExitCompatibility);
    for (u32 index = 0; name[index]; index++) if (name[index] == '.' && name[index + 1] == '.') Fail(task, ExitCompatibility);
    if (length + Length(name) + 1 >= sizeof task->Path) Fail(task, ExitCompatibility);
    memcpy(task->Path, task->Directory, length);
    memcpy(task->Path + length, name, Length(name) + 1);
    return task->Path;
}

static u16 NewSelector(Task *task)
{
    for (u32 selector = 0x2007; selector < 0xF000; selector += 8) if (!task->Selectors[selector]) return (u16)selector;
    return 0;
}

/* Global memory: each handle is a selector of its own zero-filled segment, as GlobalAlloc with
   one 64 KB segment per block. */
static u16 GlobalAllocate(Task *task, u32 bytes)
{
    u16 selector = NewSelector(task);
    if (!selector || !bytes || bytes > 65536) return 0;
    return AddSegment(task, selector, bytes, 7) ? selector : 0;
}

/* GlobalFree: 0 once the block is gone, else the handle. */
static u16 GlobalRelease(Task *task, u16 handle)
{
    Segment *segment = FindSegment(task, handle);
    if (!segment) return handle;
    segment->Flags = 0; segment->Limit = 0;
    task->Selectors[segment->Selector] = 0;
    return 0;
}

u32 __win16_kernel_service(Task *task, MachineState *state, u32 ordinal)
{
    switch (ordinal)
    {
    case 5: Result16(task, LocalAllocate(task, Word(task, 0), Word(task, 2))); return 4;
    case 6: Result16(task, LocalReallocate(task, Word(task, 4), Word(task, 2), Word(task, 0))); return 6;
    case 7: { u16 handle = Word(task, 0); Result16(task, !handle || LocalFree(task, handle) ? 0 : handle); return 2; }
    case 10: Result16(task, LocalSize(task, Word(task, 0))); return 2;
    case 15: Result16(task, GlobalAllocate(task, Dword(task, 0))); return 6;
    case 16:
    {
        Segment *segment = FindSegment(task, Word(task, 6));
        u32 bytes = Dword(task, 2);
        u8 *base = segment && bytes && bytes <= 65536 ? native_HeapAlloc(task->Heap, 8, bytes) : 0;
        if (base)
        {
            memcpy(base, segment->Base, bytes < segment->Limit ? bytes : segment->Limit);
            native_HeapFree(task->Heap, 0, segment->Base);
            segment->Base = base; segment->Limit = bytes;
        }
        Result16(task, base ? segment->Selector : 0);
        return 8;
    }
    case 17: Result16(task, GlobalRelease(task, Word(task, 0))); return 2;
    case 18: Result32(task, FindSegment(task, Word(task, 0)) ? (u32)Word(task, 0) << 16 : 0); return 2;
    case 19: Result16(task, FindSegment(task, Word(task, 0)) ? 1 : 0); return 2;
    case 20: { Segment *segment = FindSegment(task, Word(task, 0)); Result32(task, segment ? segment->Limit : 0); return 2; }
    case 23: case 24: Result16(task, Word(task, 0)); return 2;
    case 88:
    {
        u32 target = Dword(task, 4);
        const char *source = String(task, Dword(task, 0));
        u32 length = Length(source) + 1;
        memcpy(Span(task, target >> 16, target, length, 2), source, length);
        Result32(task, target);
        return 8;
    }
    case 90: Result16(task, Length(String(task, Dword(task, 0)))); return 4;
    case 107: Result16(task, task->ErrorMode); task->ErrorMode = Word(task, 0); return 2;
    case 131:
        if (!task->Environment) task->Environment = GlobalAllocate(task, 16);
        Result32(task, (u32)task->Environment << 16);
        return 0;
    case 51: case 52: return __win16_instance_service(task, state, ordinal);
    case 74: case 81: case 82: case 83: case 84: case 85: case 86: return __win16_file_service(task, state, ordinal);
    case 57: case 58: case 59: case 127: case 128: case 129: return __win16_profile_service(task, state, ordinal);
    case 1: case 30: case 91: case 102: case 137: return __win16_task_service(task, state, ordinal);
    }
    Fail(task, ExitCompatibility);
}

/* MakeProcInstance (51) returns the procedure itself: the task has one instance, and the
   callee loads its data segment; FreeProcInstance (52) has nothing to release. */
u32 __win16_instance_service(Task *task, MachineState *state, u32 ordinal)
{
    (void)state;
    if (ordinal == 51) { Result32(task, Dword(task, 2)); return 6; }
    if (ordinal == 52) return 4;
    Fail(task, ExitCompatibility);
}

/* A Win32 HFILE is its file HANDLE's value, so one slot table serves both kinds of open. */
static u32 FileSlot(Task *task, i32 file)
{
    u32 slot = 0;
    while (slot < MaxFiles && task->Files[slot].Open) slot++;
    if (file == -1) return 0xFFFF;
    if (slot == MaxFiles) { native__lclose(file); return 0xFFFF; }
    task->Files[slot].File = file; task->Files[slot].Open = 1;
    return slot + 3;
}

/* OpenFile (74), _lclose (81), _lread (82), _lcreat (83), _llseek (84), _lopen (85) and
   _lwrite (86); Win16 handles are slot + 3. */
u32 __win16_file_service(Task *task, MachineState *state, u32 ordinal)
{
    (void)state;
    if (ordinal == 83 || ordinal == 85)
    {
        const char *name = TaskPath(task, String(task, Dword(task, 2)));
        u8 buffer[136];
        i32 file = ordinal == 85 ? native_OpenFile(name, buffer, Word(task, 0) & 0x00F3)
            : (i32)(i64)package_CreateFileA(name, 0xC0000000u, 1, 0, 2, 0x80, 0);
        Result16(task, FileSlot(task, file));
        return 6;
    }
    if (ordinal == 74)
    {
        u32 style = Word(task, 0), reopen = Dword(task, 2);
        const char *name = TaskPath(task, String(task, Dword(task, 6)));
        u8 buffer[136];
        u32 slot = 0;
        while (slot < MaxFiles && task->Files[slot].Open) slot++;
        if ((style & 0xFF00 & ~0x0040) || slot == MaxFiles) { Result16(task, 0xFFFF); return 10; }
        i32 file = native_OpenFile(name, buffer, style);
        if (reopen) memset(Span(task, reopen >> 16, reopen, 2, 2), 0, 2);
        if (file == -1) { Result16(task, 0xFFFF); return 10; }
        if (style & 0x0040) { native__lclose(file); Result16(task, 1); return 10; }
        task->Files[slot].File = file; task->Files[slot].Open = 1;
        Result16(task, slot + 3);
        return 10;
    }
    u32 handle = ordinal == 81 ? Word(task, 0) : Word(task, 6), slot = handle - 3;
    if (slot >= MaxFiles || !task->Files[slot].Open) { Result32(task, 0xFFFFFFFF); return ordinal == 81 ? 2 : 8; }
    i32 file = task->Files[slot].File;
    switch (ordinal)
    {
    case 81: native__lclose(file); task->Files[slot].Open = 0; Result16(task, 0); return 2;
    case 82:
    {
        u32 count = Word(task, 0), buffer = Dword(task, 2);
        u32 read = count ? native__lread(file, Span(task, buffer >> 16, buffer, count, 2), count) : 0;
        Result16(task, read);
        return 8;
    }
    case 84: Result32(task, (u32)native__llseek(file, (i32)Dword(task, 2), Word(task, 0))); return 8;
    case 86:
    {
        u32 count = Word(task, 0), buffer = Dword(task, 2), written = 0;
        int done = !count || package_WriteFile((HANDLE)(i64)file, Span(task, buffer >> 16, buffer, count, 1), count, &written, 0);
        Result16(task, done ? written : 0xFFFF);
        return 8;
    }
    }
    Fail(task, ExitCompatibility);
}

/* GetPrivateProfileInt (127), GetPrivateProfileString (128), WritePrivateProfileString (129);
   a null file name is WIN.INI beside the program. GetProfileInt (57), GetProfileString (58) and
   WriteProfileString (59) are the same calls on WIN.INI without the file argument. */
u32 __win16_profile_service(Task *task, MachineState *state, u32 ordinal)
{
    (void)state;
    int win = ordinal < 100;
    u32 file = win ? 0 : Dword(task, 0);
    const char *path = TaskPath(task, file ? String(task, file) : "WIN.INI");
    /* Moving SP down one dword lines the shorter argument list up with the private form's. */
    if (win) { task->State.SP = (u16)(task->State.SP - 4); ordinal += 70; }
    u32 cleanup = 0;
    switch (ordinal)
    {
    case 127:
        Result16(task, native_GetPrivateProfileIntA(String(task, Dword(task, 10)), String(task, Dword(task, 6)), (i16)Word(task, 4), path));
        cleanup = 14; break;
    case 128:
    {
        u32 size = Word(task, 4), buffer = Dword(task, 6);
        const char *fallback = String(task, Dword(task, 10));
        char *target = size ? (char *)Span(task, buffer >> 16, buffer, size, 2) : 0;
        Result16(task, size ? native_GetPrivateProfileStringA(String(task, Dword(task, 18)), String(task, Dword(task, 14)),
            fallback ? fallback : "", target, size, path) : 0);
        cleanup = 22; break;
    }
    case 129:
        Result16(task, native_WritePrivateProfileStringA(String(task, Dword(task, 12)), String(task, Dword(task, 8)),
            String(task, Dword(task, 4)), path) ? 1 : 0);
        cleanup = 16; break;
    default: Fail(task, ExitCompatibility);
    }
    if (win) task->State.SP = (u16)(task->State.SP + 4);
    return win ? cleanup - 4 : cleanup;
}

/* FatalExit (1), WaitEvent (30), InitTask (91), DOS3Call (102), FatalAppExit (137). */
u32 __win16_task_service(Task *task, MachineState *state, u32 ordinal)
{
    switch (ordinal)
    {
    case 1: Finish(task, ExitCompatibility); break;
    case 137: Finish(task, ExitCompatibility); break;
    case 30: Result16(task, 0); return 2;
    case 91:
        /* Register interface: AX 1 on success, CX the stack size, DI the instance (DS), SI no
           previous instance, ES:BX an empty command line, DX SW_SHOWNORMAL. */
        if (!task->Environment) task->Environment = GlobalAllocate(task, 16);
        if (!task->Environment) Fail(task, ExitAllocation);
        state->CX = state->BX; state->DI = state->DS; state->SI = 0;
        state->ES = task->Environment; state->BX = 0; state->DX = 1; state->AX = 1;
        return 0;
    case 102:
    {
        /* DOS3Call is INT 21h through a far call: run the same services on the current frame. */
        u16 ip = state->IP, cs = state->CS;
        __win16_interrupt(task, state, 0x21, 0);
        state->IP = ip; state->CS = cs;
        return 0;
    }
    }
    Fail(task, ExitCompatibility);
}

/* USER.471 lstrcmpi for ASCII operands. */
u32 __win16_user_string_compare(Task *task, MachineState *state, u32 ordinal)
{
    (void)state; (void)ordinal;
    const char *left = String(task, Dword(task, 4)), *right = String(task, Dword(task, 0));
    for (;; left++, right++)
    {
        u8 l = (u8)*left, r = (u8)*right;
        if (l >= 128 || r >= 128) Fail(task, ExitCompatibility);
        if (l >= 'a' && l <= 'z') l -= 32;
        if (r >= 'a' && r <= 'z') r -= 32;
        if (l != r || !l) { Result16(task, l < r ? 0xFFFF : l > r); return 8; }
    }
}

/* Win16TaskSystem: GetVersion (3) gives DOS 5.0 and Windows 3.10; GetModuleFileName (49) for
   this task and GetWindowsDirectory (134) copy at most size - 1 bytes and a NUL. A Windows
   directory that does not fit is not copied, and its length with the NUL is the result. */
u32 __win16_system_service(Task *task, MachineState *state, u32 ordinal)
{
    (void)state;
    char text[260];
    if (ordinal == 3) { Result32(task, 0x05000A03); return 0; }
    if (ordinal != 49 && ordinal != 134) Fail(task, ExitCompatibility);
    int module = ordinal == 49;
    u32 instance = module ? Word(task, 6) : 0, buffer = Dword(task, 2);
    i32 size = module ? (i16)Word(task, 0) : Word(task, 0);
    u32 length = module ? native_GetModuleFileNameA(0, text, sizeof text) : native_GetWindowsDirectoryA(text, sizeof text), result = 0;
    if (!length || length >= sizeof text) Fail(task, ExitCompatibility);
    if (!module && size <= (i32)length) result = length + 1;
    else if ((!instance || instance == task->Instance) && size > 0)
    {
        result = length < (u32)size - 1 ? length : (u32)size - 1;
        u8 *target = Span(task, buffer >> 16, buffer, result + 1, 2);
        memcpy(target, text, result);
        target[result] = 0;
    }
    Result16(task, result);
    return module ? 8 : 6;
}

/* A resource type or name request: a word is a numeric id (high bit dropped), "#n" too, and any
   other string a case-insensitive name. */
static int ResourceMatches(Task *task, u32 requested, u16 id, const char *name)
{
    const char *text = requested >> 16 ? String(task, requested) : 0;
    u32 number = 0, at = 1;
    if (!text) return !name && id == (requested & 0x7FFF);
    if (text[0] == '#')
    {
        while (text[at] >= '0' && text[at] <= '9' && number <= 0xFFFF) number = number * 10 + (u32)(text[at++] - '0');
        if (at > 1 && !text[at] && number <= 0xFFFF) return !name && id == (number & 0x7FFF);
    }
    for (at = 0; name && text[at] && (name[at] & ~0x20) == (text[at] & ~0x20); at++) {}
    return name && !name[at] && !text[at];
}

/* Win16TaskResources: FindResource (60) gives 0x8000 + the resource's index; LoadResource (61)
   copies it once into a global block shared by later loads; LockResource (62) gives that block's
   address; FreeResource (63) frees it after its last load, and frees any other global handle. */
u32 __win16_resource_service(Task *task, MachineState *state, u32 ordinal)
{
    (void)state;
    u32 result = 0, handle = Word(task, 0);
    Resource *entry = 0;
    switch (ordinal)
    {
    case 60:
        if (Word(task, 8) && Word(task, 8) != task->Instance) break;
        for (u32 index = 0; index < task->ChipsCount && !result; index++)
        {
            Resource *resource = &task->Resources[index];
            if (ResourceMatches(task, Dword(task, 0), resource->Type, resource->TypeName) && ResourceMatches(task, Dword(task, 4), resource->Id, resource->IdName))
                result = 0x8000 + index;
        }
        Result16(task, result);
        return 10;
    case 61:
        entry = handle >= 0x8000 && handle - 0x8000 < task->ChipsCount ? &task->Resources[handle - 0x8000] : 0;
        if ((Word(task, 2) && Word(task, 2) != task->Instance) || !entry || entry->Uses == 0xFFFF) { Result16(task, 0); return 4; }
        if (!entry->DataHandle && entry->Length)
        {
            if (entry->Length > 0x10000) Fail(task, ExitCompatibility);
            if ((entry->DataHandle = GlobalAllocate(task, entry->Length))) memcpy(FindSegment(task, entry->DataHandle)->Base, entry->Data, entry->Length);
        }
        if (entry->DataHandle) entry->Uses++;
        Result16(task, entry->DataHandle);
        return 4;
    case 62: case 63:
        for (u32 index = 0; index < task->ChipsCount; index++)
            if (handle && task->Resources[index].DataHandle == handle) entry = &task->Resources[index];
        if (ordinal == 62) { Result32(task, entry ? handle << 16 : 0); return 2; }
        if (entry && entry->Uses) entry->Uses--;
        if (!entry || !entry->Uses)
        {
            result = GlobalRelease(task, handle);
            if (entry) { entry->DataHandle = 0; result = 0; }
        }
        Result16(task, result);
        return 2;
    }
    Fail(task, ExitCompatibility);
}

/* No service binding routes an import to WEP4UTIL (its exports carry no pinned evidence), so the
   packager refuses such a program and this export ends the task with the compatibility code. */
u32 __win16_wep_service(Task *task, MachineState *state, u32 ordinal) { (void)state; (void)ordinal; Fail(task, ExitCompatibility); }

u32 __win16_import_dispatch(Task *task, MachineState *state, u32 module, u32 ordinal)
{
    switch (module)
    {
    case 1:
        switch (ordinal)
        {
        case 3: case 49: case 134: return __win16_system_service(task, state, ordinal);
        case 60: case 61: case 62: case 63: return __win16_resource_service(task, state, ordinal);
        case 50: case 95: case 96: return __win16_module_service(task, state, ordinal);
        }
        return __win16_kernel_service(task, state, ordinal);
    case 2:
        switch (ordinal)
        {
        case 471: return __win16_user_string_compare(task, state, ordinal);
        case 10: case 12: case 39: case 40: case 41: case 57: case 66: case 68: case 87: case 101: case 107: case 109:
        case 110: case 111: case 113: case 114: case 133: case 134: case 178:
            return __win16_ui_window(task, state, ordinal);
        case 1: case 5: case 6: case 15: case 33: case 61: case 78: case 85: case 88: case 92: case 93: case 95: case 102:
        case 125: case 127: case 411: case 420: case 483:
            return __win16_ui_structure(task, state, module, ordinal);
        case 150: case 173: case 174: case 175: case 177: return __win16_ui_resource(task, state, ordinal);
        }
        /* fall through */
    case 3:
        if (module == 3 && (ordinal == 57 || ordinal == 82 || ordinal == 93 || ordinal == 443)) return __win16_ui_structure(task, state, module, ordinal);
        return __win16_gui_scalar(task, state, module, ordinal);
    case 4: return __win16_wep_service(task, state, ordinal);
    }
    Fail(task, ExitCompatibility);
}

/* Installation steps the bootstrap runs before entering the original code. */
void __win16_install_task(Task *task)
{
    u32 length = native_GetModuleFileNameA(0, task->Directory, sizeof task->Directory);
    if (!length || length >= sizeof task->Directory) Fail(task, ExitAllocation);
    while (length && task->Directory[length - 1] != '\\' && task->Directory[length - 1] != '/') length--;
    task->Directory[length] = 0;
}
void __win16_install_modules(Task *task) { (void)task; }
void __win16_install_wep(Task *task) { (void)task; }
void __win16_install_windows_files(Task *task) { (void)task; }
void __win16_install_windows_profiles(Task *task) { (void)task; }
void __win16_install_windows_system(Task *task) { (void)task; }
void __win16_install_windows_gui(Task *task) { (void)task; }
u32 __win16_windows_ui_probe(Task *task) { (void)task; return ui_native_GetSystemMetrics(0) > 0; }
void __win16_post_task_event(Task *task, u32 event) { (void)task; (void)event; }

static void InstallServices(Task *task)
{
    __win16_install_task(task);
    __win16_install_modules(task);
    __win16_install_wep(task);
    __win16_install_windows_files(task);
    __win16_install_windows_profiles(task);
    __win16_install_windows_system(task);
    __win16_install_windows_gui(task);
    __win16_install_windows_ui(task);
}
