/* Win16TaskModules: LoadLibrary (95) of MMSYSTEM gives the fixed handle 0x600 over the system
   WINMM.dll, FreeLibrary (96) drops a reference and the last one closes every device and unloads
   it, GetProcAddress (50) gives F100:code for the five procedures, which __win16_mm_service runs
   with the multimedia contracts (guest MCI device ids start at 1 and are never reused). */
typedef struct Procedure { u16 Code, Cleanup; char Name[20], Native[20]; } Procedure;
static const Procedure Procedures[] = {
    { 2, 6, "sndPlaySound", "sndPlaySoundW" }, { 201, 0, "midiOutGetNumDevs", "midiOutGetNumDevs" },
    { 401, 0, "waveOutGetNumDevs", "waveOutGetNumDevs" }, { 701, 12, "mciSendCommand", "mciSendCommandW" },
    { 706, 10, "mciGetErrorString", "mciGetErrorStringW" } };
enum { ModuleHandle = 0x600, ProcedureCount = sizeof Procedures / sizeof Procedures[0] };
typedef u32 (*MciSend)(u32 device, u32 command, u64 flags, void *parameters);

static int SameText(const char *left, const char *right)
{
    for (; *right; left++, right++) if ((*left & ~0x20) != (*right & ~0x20)) return 0;
    return !*left;
}
static void *Native(Task *task, const char *name) { return ui_native_GetProcAddress(task->Multimedia, name); }

/* A sound or MCI element name beside the program unless rooted, widened into buffer. */
static WCHAR *FileName(Task *task, u32 pointer, WCHAR *buffer)
{
    const char *name = String(task, pointer), *path = name[0] == '\\' || name[0] == '/' || (name[0] && name[1] == ':') ? name : TaskPath(task, name);
    u32 index = 0;
    for (; path[index]; index++) { if (index >= 519) Fail(task, ExitCompatibility); buffer[index] = (u8)path[index]; }
    buffer[index] = 0;
    return buffer;
}

static void CloseModules(Task *task)
{
    MciSend send = (MciSend)Native(task, "mciSendCommandW");
    void (*play)(const WCHAR *, u32) = (void (*)(const WCHAR *, u32))Native(task, "sndPlaySoundW");
    for (u32 index = 0; index < MaxDevices; index++)
        if (task->Devices[index].Guest && send) send(task->Devices[index].Native, 0x804, 0, 0);
    memset(task->Devices, 0, sizeof task->Devices);
    if (play) play(0, 0);
    ui_native_FreeLibrary(task->Multimedia);
    task->Multimedia = 0; task->ModuleReferences = 0;
}

u32 __win16_module_service(Task *task, MachineState *state, u32 ordinal)
{
    (void)state;
    u32 result = 0;
    if (ordinal == 95)
    {
        const char *name = String(task, Dword(task, 0)), *file = name;
        for (; *name; name++) if (*name == '\\' || *name == '/') file = name + 1;
        if (!SameText(file, "MMSYSTEM.DLL") && !SameText(file, "MMSYSTEM")) result = 2;
        else if (task->Multimedia || (task->Multimedia = ui_native_LoadLibraryW(L"WINMM.dll"))) { task->ModuleReferences++; result = ModuleHandle; }
        Result16(task, result);
        return 4;
    }
    if (ordinal == 96)
    {
        if (Word(task, 0) == ModuleHandle && task->ModuleReferences && !--task->ModuleReferences) CloseModules(task);
        return 2;
    }
    if (ordinal != 50) Fail(task, ExitCompatibility);
    u32 name = Dword(task, 0);
    for (u32 index = 0; index < ProcedureCount && Word(task, 4) == ModuleHandle && task->ModuleReferences; index++)
    {
        const Procedure *procedure = &Procedures[index];
        const char *text = name >> 16 ? String(task, name) : 0;
        u32 at = 0;
        while (text && text[at] && text[at] == procedure->Name[at]) at++;
        if ((text ? !text[at] && !procedure->Name[at] : name == procedure->Code) && Native(task, procedure->Native))
            result = 0xF1000000u | procedure->Code;
    }
    Result32(task, result);
    return 6;
}

static u16 GuestDevice(Task *task, u16 guest)
{
    for (u32 index = 0; index < MaxDevices; index++) if (guest && task->Devices[index].Guest == guest) return (u16)(index + 1);
    return 0;
}

/* With MCI_NOTIFY the guest block's first word is the window to notify. */
static void Notify(Task *task, u8 *native, u32 flags, u32 pointer)
{
    HANDLE window = flags & 1 ? Handle(task, Get16(Far(task, pointer, 2, 1)), KindWindow) : 0;
    memcpy(native, &window, 8);
}

/* mciSendCommand for open (0x803), close (0x804), set (0x806) and status (0x814); the native
   parameter blocks are packed as MMSYSTEM declares them. */
static u32 Mci(Task *task, MciSend send, u16 guest, u32 command, u32 flags, u32 pointer)
{
    u8 native[40] = { 0 };
    WCHAR type[256], element[520], alias[256];
    if (command == 0x803)
    {
        const u8 *open = Far(task, pointer, 20, 3);
        Notify(task, native, flags, pointer);
        u64 text[3] = { !(flags & 0x2000) ? 0 : flags & 0x1000 ? Get32(open + 8) : (u64)Wide(task, Get32(open + 8), -1, type, 256),
            flags & 0x200 ? (u64)FileName(task, Get32(open + 12), element) : 0, flags & 0x400 ? (u64)Wide(task, Get32(open + 16), -1, alias, 256) : 0 };
        memcpy(native + 12, text, sizeof text);
        u32 result = send(guest, command, flags, native), slot = 0;
        if (result) return result;
        while (slot < MaxDevices && task->Devices[slot].Guest) slot++;
        if (task->NextDevice >= 0xFFFE || slot == MaxDevices) { send(Get32(native + 8), 0x804, 0, 0); return 264; }
        task->Devices[slot].Guest = ++task->NextDevice; task->Devices[slot].Native = Get32(native + 8);
        Put16(Far(task, pointer + 4, 2, 2), task->NextDevice);
        return 0;
    }
    u16 slot = GuestDevice(task, guest);
    if (!slot) return 257;
    u32 device = task->Devices[slot - 1].Native, result;
    switch (command)
    {
    case 0x804:
        if (!(result = send(device, command, flags, 0))) task->Devices[slot - 1].Guest = 0;
        return result;
    case 0x814:
    {
        const u8 *status = Far(task, pointer, 16, 3);
        Notify(task, native, flags, pointer);
        Put32(native + 16, Get32(status + 8)); Put32(native + 20, Get32(status + 12));
        if ((result = send(device, command, flags, native))) return result;
        if (Get32(native + 12)) Fail(task, ExitCompatibility);
        Put32(Far(task, pointer + 4, 4, 2), Get32(native + 8));
        return 0;
    }
    case 0x806:
    {
        const u8 *set = Far(task, pointer, 12, 1);
        Notify(task, native, flags, pointer);
        Put32(native + 8, Get32(set + 4)); Put32(native + 12, Get32(set + 8));
        return send(device, command, flags, native);
    }
    }
    return 261;
}

/* The F100:code procedures; the arguments sit above the far return address as for an import. */
u32 __win16_mm_service(Task *task, MachineState *state, u32 code)
{
    const Procedure *procedure = 0;
    for (u32 index = 0; index < ProcedureCount; index++) if (Procedures[index].Code == code) procedure = &Procedures[index];
    void *function = procedure && task->ModuleReferences ? Native(task, procedure->Native) : 0;
    u32 result = 0;
    WCHAR path[520];
    if (!function) Fail(task, ExitCompatibility);
    switch (code)
    {
    case 201: case 401: result = (u16)((u32 (*)(void))function)(); break;
    case 2:
        if (Word(task, 0) & 4) Fail(task, ExitCompatibility);
        result = ((i32 (*)(const WCHAR *, u32))function)(Dword(task, 2) ? FileName(task, Dword(task, 2), path) : 0, Word(task, 0));
        break;
    case 706:
    {
        u32 length = Word(task, 0), buffer = Dword(task, 2);
        if (!length) break;
        u8 *target = Far(task, buffer, length, 2);
        WCHAR *text = native_HeapAlloc(task->Heap, 8, length * 2);
        if (!text) Fail(task, ExitAllocation);
        result = ((i32 (*)(u32, WCHAR *, u32))function)(Dword(task, 6), text, length);
        u32 at = 0;
        for (; result && at + 1 < length && text[at]; at++) target[at] = text[at] < 256 ? (u8)text[at] : '?';
        if (result) target[at] = 0;
        native_HeapFree(task->Heap, 0, text);
        break;
    }
    default: result = Mci(task, (MciSend)function, Word(task, 10), Word(task, 8), Dword(task, 4), Dword(task, 0));
    }
    state->AX = (u16)result;
    if (code == 701) state->DX = (u16)(result >> 16);
    return procedure->Cleanup;
}
