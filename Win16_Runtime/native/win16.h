/* Types, the task context and the Win32 functions the payload may call. Every Win32 function is
   named by its NativeWholeTaskRuntime.Imports target, so each call lands in a rel32 jump slot the
   PE writer fills; the payload holds no writable data and reaches all state through Task. */
typedef unsigned char u8;
typedef unsigned short u16;
typedef unsigned int u32;
typedef unsigned long long u64;
typedef signed char i8;
typedef short i16;
typedef int i32;
typedef long long i64;
typedef unsigned long long usize;
typedef void *HANDLE;
typedef unsigned short WCHAR;

extern HANDLE native_HeapCreate(u32 options, usize initial, usize maximum);
extern void *native_HeapAlloc(HANDLE heap, u32 flags, usize bytes);
extern int native_HeapFree(HANDLE heap, u32 flags, void *block);
extern int native_HeapDestroy(HANDLE heap);
extern i32 native_OpenFile(const char *name, void *reopen, u32 style);
extern i32 native__lclose(i32 file);
extern u32 native__lread(i32 file, void *buffer, u32 bytes);
extern i32 native__llseek(i32 file, i32 offset, i32 origin);
extern u32 native_GetPrivateProfileIntA(const char *section, const char *key, i32 fallback, const char *file);
extern u32 native_GetPrivateProfileStringA(const char *section, const char *key, const char *fallback,
    char *buffer, u32 size, const char *file);
extern i32 native_WritePrivateProfileStringA(const char *section, const char *key, const char *value, const char *file);
extern u32 native_GetWindowsDirectoryA(char *buffer, u32 size);
extern u32 native_GetModuleFileNameA(HANDLE module, char *buffer, u32 size);
extern u32 native_GetShortPathNameA(const char *path, char *buffer, u32 size);
extern HANDLE package_CreateDialogIndirectParamW(HANDLE instance, const void *tmpl, HANDLE parent, void *proc, i64 param);
extern u32 package_GetEnvironmentVariableA(const char *name, char *buffer, u32 size);
extern HANDLE package_CreateFileA(const char *name, u32 access, u32 share, void *security, u32 disposition,
    u32 flags, HANDLE templ);
extern i32 package_WriteFile(HANDLE file, const void *buffer, u32 bytes, u32 *written, void *overlapped);
extern i32 package_SetCurrentDirectoryA(const char *path);
extern i32 package_SetFilePointerEx(HANDLE file, i64 distance, i64 *position, u32 method);
extern HANDLE gui_native_SetCapture(HANDLE window);
extern i32 gui_native_ReleaseCapture(void);
extern HANDLE gui_native_SetFocus(HANDLE window);
extern i32 gui_native_IsIconic(HANDLE window);
extern i32 gui_native_EnableWindow(HANDLE window, i32 enable);
extern i32 gui_native_ShowWindow(HANDLE window, i32 show);
extern HANDLE gui_native_SetCursor(HANDLE cursor);
extern i32 gui_native_MessageBeep(u32 type);
extern i16 gui_native_GetKeyState(i32 key);
extern i32 gui_native_UpdateWindow(HANDLE window);
extern u32 gui_native_CheckMenuItem(HANDLE menu, u32 item, u32 check);
extern i32 gui_native_EnableMenuItem(HANDLE menu, u32 item, u32 enable);
extern HANDLE gui_native_GetSubMenu(HANDLE menu, i32 position);
extern i32 gui_native_DrawMenuBar(HANDLE window);
extern i32 gui_native_DestroyWindow(HANDLE window);
extern u32 gui_native_SetBkColor(HANDLE dc, u32 color);
extern i32 gui_native_SetBkMode(HANDLE dc, i32 mode);
extern u32 gui_native_SetTextColor(HANDLE dc, u32 color);
extern i32 gui_native_PatBlt(HANDLE dc, i32 x, i32 y, i32 w, i32 h, u32 rop);
extern i32 gui_native_BitBlt(HANDLE dc, i32 x, i32 y, i32 w, i32 h, HANDLE source, i32 sx, i32 sy, u32 rop);
extern HANDLE gui_native_SelectObject(HANDLE dc, HANDLE object);
extern HANDLE gui_native_CreateCompatibleDC(HANDLE dc);
extern i32 gui_native_GetDeviceCaps(HANDLE dc, i32 index);
extern HANDLE gui_native_GetStockObject(i32 index);
extern i32 gui_native_MulDiv(i32 number, i32 numerator, i32 denominator);
extern i32 gui_native_DeleteDC(HANDLE dc);
extern i32 gui_native_DeleteObject(HANDLE object);
extern HANDLE ui_native_CreateAcceleratorTableW(const void *entries, i32 count);
extern HANDLE ui_native_CreateIconFromResourceEx(const void *bits, u32 size, i32 icon, u32 version, i32 cx, i32 cy, u32 flags);
extern HANDLE ui_native_CreateMenu(void);
extern HANDLE ui_native_CreatePopupMenu(void);
extern i32 ui_native_AppendMenuW(HANDLE menu, u32 flags, usize id, const WCHAR *text);
extern i32 ui_native_DestroyAcceleratorTable(HANDLE table);
extern i32 ui_native_DestroyCursor(HANDLE cursor);
extern i32 ui_native_DestroyIcon(HANDLE icon);
extern i32 ui_native_DestroyMenu(HANDLE menu);
extern i32 ui_native_DestroyWindow(HANDLE window);
extern HANDLE ui_native_GetDC(HANDLE window);
extern i32 ui_native_ReleaseDC(HANDLE window, HANDLE dc);
extern i32 ui_native_GetSystemMetrics(i32 index);
extern HANDLE ui_native_CreateDIBitmap(HANDLE dc, const void *header, u32 init, const void *bits, const void *info, u32 usage);
extern i32 ui_native_DeleteObject(HANDLE object);
extern HANDLE ui_native_GetModuleHandleW(const WCHAR *name);
extern void *ui_native_GetProcAddress(HANDLE module, const char *name);
extern u32 ui_native_GetTickCount(void);
extern HANDLE ui_native_LoadLibraryW(const WCHAR *name);
extern i32 ui_native_FreeLibrary(HANDLE module);
extern i32 ui_native_CloseHandle(HANDLE handle);
extern i32 gui_native_SetWindowTextW(HANDLE window, const WCHAR *text);
extern i32 gui_native_StretchBlt(HANDLE dc, i32 x, i32 y, i32 w, i32 h, HANDLE source, i32 sx, i32 sy, i32 sw, i32 sh, u32 rop);
extern HANDLE gui_native_GetDlgItem(HANDLE dialog, i32 id);
extern i32 ui_native_AdjustWindowRect(i32 *rect, u32 style, i32 menu);
extern HANDLE ui_native_BeginPaint(HANDLE window, void *paint);
extern i32 ui_native_EndPaint(HANDLE window, const void *paint);
extern HANDLE ui_native_CreateWindowExW(u32 extended, const WCHAR *className, const WCHAR *name, u32 style, i32 x, i32 y,
    i32 w, i32 h, HANDLE parent, HANDLE menu, HANDLE instance, void *parameter);
extern i64 ui_native_DefWindowProcW(HANDLE window, u32 message, u64 wParam, i64 lParam);
extern i64 ui_native_DialogBoxIndirectParamW(HANDLE instance, const void *tmpl, HANDLE parent, void *proc, i64 param);
extern i64 ui_native_DispatchMessageW(const void *message);
extern i32 ui_native_DrawTextW(HANDLE dc, const WCHAR *text, i32 count, i32 *rect, u32 format);
extern i32 ui_native_EndDialog(HANDLE dialog, i64 result);
extern i32 ui_native_GetClassNameW(HANDLE window, WCHAR *name, i32 count);
extern i32 ui_native_GetClientRect(HANDLE window, i32 *rect);
extern HANDLE ui_native_GetDlgItem(HANDLE dialog, i32 id);
extern u32 ui_native_GetDlgItemInt(HANDLE dialog, i32 id, i32 *translated, i32 isSigned);
extern u32 ui_native_GetDlgItemTextW(HANDLE dialog, i32 id, WCHAR *text, i32 count);
extern HANDLE ui_native_GetParent(HANDLE window);
extern i32 ui_native_GetWindowLongW(HANDLE window, i32 index);
extern i32 ui_native_InvalidateRect(HANDLE window, const i32 *rect, i32 erase);
extern i32 ui_native_KillTimer(HANDLE window, usize id);
extern HANDLE ui_native_LoadCursorW(HANDLE instance, const WCHAR *name);
extern HANDLE ui_native_LoadIconW(HANDLE instance, const WCHAR *name);
extern i32 ui_native_MessageBoxW(HANDLE parent, const WCHAR *text, const WCHAR *caption, u32 type);
extern i32 ui_native_PeekMessageW(void *message, HANDLE window, u32 first, u32 last, u32 remove);
extern i32 ui_native_PostMessageW(HANDLE window, u32 message, u64 wParam, i64 lParam);
extern void ui_native_PostQuitMessage(i32 code);
extern u16 ui_native_RegisterClassW(const void *windowClass);
extern i32 ui_native_ScrollWindow(HANDLE window, i32 x, i32 y, const i32 *scroll, const i32 *clip);
extern i64 ui_native_SendMessageW(HANDLE window, u32 message, u64 wParam, i64 lParam);
extern i32 ui_native_SetDlgItemTextW(HANDLE dialog, i32 id, const WCHAR *text);
extern HANDLE ui_native_SetParent(HANDLE window, HANDLE parent);
extern usize ui_native_SetTimer(HANDLE window, usize id, u32 elapse, void *procedure);
extern i32 ui_native_SetWindowLongW(HANDLE window, i32 index, i32 value);
extern i32 ui_native_SystemParametersInfoW(u32 action, u32 parameter, void *value, u32 update);
extern i32 ui_native_TranslateAcceleratorW(HANDLE window, HANDLE table, const void *message);
extern i32 ui_native_TranslateMessage(const void *message);
extern i32 ui_native_ValidateRect(HANDLE window, const i32 *rect);
extern HANDLE ui_native_CreateFontIndirectW(const void *font);
extern i32 ui_native_GetObjectType(HANDLE object);
extern i32 ui_native_GetObjectW(HANDLE object, i32 size, void *buffer);
extern i32 ui_native_GetTextMetricsA(HANDLE dc, void *metrics);
extern i32 ui_native_SetDIBitsToDevice(HANDLE dc, i32 x, i32 y, u32 w, u32 h, i32 sx, i32 sy, u32 start, u32 lines,
    const void *bits, const void *info, u32 usage);

typedef struct __attribute__((packed)) MachineState
{
    u16 AX, BX, CX, DX, SI, DI, BP, SP, IP;
    u16 CS, DS, ES, SS, Flags;
    u16 AXHigh, BXHigh, CXHigh, DXHigh, SIHigh, DIHigh, BPHigh, SPHigh;
} MachineState;
_Static_assert(sizeof(MachineState) == 44, "MachineState ABI v2 is 44 bytes");

/* One entry-map record as the packager writes it: kind 1 compiled code, kind 2 import stub. */
typedef struct __attribute__((packed)) Entry { u16 Segment, Offset, Kind, Reserved; u32 Native; } Entry;

typedef struct Segment { u8 *Base; u32 Limit; u16 Flags, Selector; } Segment;

typedef struct Resource
{
    u16 Type, Id, Module, Ordinal;
    const char *TypeName, *IdName;
    const u8 *Data, *Converted;
    u32 Length, ConvertedLength;
    u16 DataHandle, Uses;
} Resource;

typedef struct Frame { u32 Sentinel; const Entry *Next; int Returned; } Frame;

typedef struct Block { u16 Offset, Size; } Block;

typedef struct OpenFileSlot { i32 File, Open; } OpenFileSlot;

/* A 16-bit GUI handle (Win16GuiHandles): its native object, kind, whether the task owns it, the
   handle it belongs to, and for a window its class (index + 1) and window words. */
typedef struct GuiHandle { HANDLE Native; u8 *Words; u16 Kind, Owned, Parent, Class; } GuiHandle;
enum { KindWindow = 1, KindDc, KindGdi, KindMenu, KindIcon, KindCursor, KindAccelerator };
typedef struct WindowClass { u32 Procedure, Menu; u16 Extra, Dialog; char Name[64]; } WindowClass;
/* An open MCI device: its guest id (0 when free) and the native one. */
typedef struct Device { u16 Guest; u32 Native; } Device;
typedef struct Timer { u16 Window, Id; u32 Target; } Timer;
typedef struct Paint { u32 Guest; HANDLE Window; u16 Dc; u8 Native[72]; } Paint;
/* A peeked message's 18 guest bytes and the native MSG they came from. */
typedef struct Queued { u8 Guest[18]; u64 Native[6]; } Queued;
/* The message a window procedure is delivering, so DefWindowProc can forward it unchanged. */
typedef struct Delivery
{
    struct Delivery *Outer;
    HANDLE Window;
    u32 Message, GuestL;
    u64 WParam;
    i64 LParam;
    u16 Guest, GuestW, DefaultCalled;
} Delivery;

enum { MaxSegments = 1024, MaxFrames = 64, MaxBlocks = 4096, MaxFiles = 16, MaxHandles = 4096, MaxClasses = 32,
    MaxTimers = 32, MaxPaints = 8, MaxQueued = 32, MaxDevices = 16 };
/* Exit codes of the package manifest's table. */
enum { ExitOk = 0, ExitInvalid = 10, ExitAllocation = 20, ExitCompatibility = 30, ExitCleanup = 50,
    ExitChipsResource = 4000, ExitWepResource = 8000 };

typedef struct Task
{
    HANDLE Heap;
    void (*ExitProcess)(u32 code);
    const u8 *Image;
    u8 *Code;
    u32 ImageLength, CodeLength, Version;
    MachineState State;
    u32 SegmentCount, EntryCount, ChipsCount, WepCount;
    Segment Segments[MaxSegments];
    u16 Selectors[65536];
    const Entry *Entries;
    Resource *Resources;
    Frame Frames[MaxFrames];
    u32 Depth;
    u16 HeapSelector, HeapStart, HeapEnd, BlockCount;
    Block Blocks[MaxBlocks];
    OpenFileSlot Files[MaxFiles];
    u16 ErrorMode, Environment;
    char Directory[260];
    char Path[520];
    u16 Instance, Creating, Ending;
    u32 CreateFrame, ClassCount, QueueNext;
    u8 *TimerThunk;
    Delivery *Delivery;
    GuiHandle Handles[MaxHandles];
    WindowClass Classes[MaxClasses];
    Timer Timers[MaxTimers];
    Paint Paints[MaxPaints];
    Queued Queue[MaxQueued];
    HANDLE Multimedia;
    u32 ModuleReferences;
    u16 NextDevice;
    Device Devices[MaxDevices];
} Task;

typedef u32 (*Body)(Task *task, MachineState *state);
