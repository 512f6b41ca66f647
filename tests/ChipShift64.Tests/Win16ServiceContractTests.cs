/*
 * Each service is invoked on a stack frame built here, and the test compares the byte count that
 * Invoke returns as popped with the pushed argument sizes. The results are read from AX, DX:AX or
 * guest memory. The first test cross-checks the services' Implemented sets against the contract,
 * binding and API registry data. The rest cover the string, module name, file, profile, rectangle,
 * formatting, window text and GUI forwarding calls, the GUI ones through fake backends. SS and DS
 * are fixed segments, and every pointer argument is packed as DS:offset.
 */
using System.Text;
using Translator.Binary;
using Win16_Runtime;
using Xunit;

namespace ChipShift64.Tests;

/// <summary>
/// The embedded runtime data (Win16_Runtime/data) against the services that read it: each call
/// goes through a service's Invoke on a made stack, so a wrong stack word or cleanup count fails.
/// </summary>
public sealed class Win16ServiceContractTests
{
    private const ushort Ss = 0x1000, Ds = 0x2000;

    private static SegmentMemory Memory()
    {
        var memory = new SegmentMemory();
        memory.Map(memory.CreateSegment(Ss));
        memory.Map(memory.CreateSegment(Ds));
        return memory;
    }

    /// <summary>Pushes the values in the given order (4-byte ones high word first), then a far return address.</summary>
    private static MachineState Frame(SegmentMemory memory, params (uint Value, int Bytes)[] pushed)
    {
        // Worked frame for a pointer then a word: the pointer's high word goes to 0x7FFE and its
        // low word to 0x7FFC, and the word goes to 0x7FFA. SP ends at 0x7FF6, leaving four
        // unwritten bytes as the far return address.
        ushort sp = 0x8000;
        foreach (var (value, bytes) in pushed)
        {
            if (bytes == 4) { sp -= 2; memory.WriteWord(Ss, sp, (ushort)(value >> 16)); }
            sp -= 2; memory.WriteWord(Ss, sp, (ushort)value);
        }
        return new MachineState { SS = Ss, SP = (ushort)(sp - 4), DS = Ds };
    }

    private static uint Text(SegmentMemory memory, ushort offset, string text)
    {
        memory.WriteBytes(Ds, offset, Encoding.ASCII.GetBytes(text + "\0"));
        // Returns the string's far pointer, with segment in the high word and offset in the low
        // word.
        return (uint)Ds << 16 | offset;
    }

    private static (uint, int) P(uint pointer) => (pointer, 4);
    /// <summary>
    /// The value is cut to 16 bits, so W(-5) pushes 0xFFFB.
    /// </summary>
    private static (uint, int) W(int value) => ((ushort)value, 2);

    [Fact]
    public void DataFilesLoadAndAgreeWithTheirServices()
    {
        ISet<string>[] served =
        [
            Win16TaskKernelServices.Implemented, Win16TaskLifecycle.Implemented, Win16TaskSystem.Implemented,
            Win16TaskInstances.Implemented, Win16TaskResources.Implemented, Win16TaskFiles.Implemented,
            Win16TaskProfiles.Implemented, Win16TaskModules.Implemented, Win16TaskGraphics.Implemented,
            Win16TaskUserStructures.Implemented, Win16TaskGuiResources.Implemented, Win16TaskWindowHost.Implemented,
            Win16TaskGui.Implemented,
        ];
        foreach (var identity in served.SelectMany(s => s))
        {
            Assert.Equal(identity, Win16ExportContracts.Get(identity).Identity);
            // Every identity a service implements must have a contract with the same identity and
            // a binding that is bound to the native runtime exports.
            Assert.True(Win16TaskServiceBindings.IsNativeBound(Win16TaskServiceBindings.All[identity], NativeWholeTaskRuntime.Exports), identity);
        }
        foreach (var plan in Win16TaskGui.Plans)
            Assert.True(Win16ExportContracts.Get(plan.Identity).Arguments.Count <= plan.Arguments.Count, plan.Identity);
        foreach (var api in Win16ApiRegistry.All)
            Assert.Equal(Win16ExportContracts.Get($"{api.Module}.#{api.Ordinal}").CleanupBytes, api.CleanupBytes);

        Assert.Equal((ushort)0x0413, Win16ExportContracts.Get("KERNEL.#178").ConstantValue);
        // Imports by ordinal are classified by module and number.
        Assert.Equal("GlobalAlloc", NeImportResolver.Classify(new NeImportReference(1, "KERNEL", null, 15)).Api!.Name);
        Assert.Equal("MMSYSTEM.mciSendCommand", NeImportResolver.Classify(new NeImportReference(2, "MMSYSTEM", null, 701)).ResolvedIdentity);
    }

    [Fact]
    public void KernelStringServicesReadTheirContractArguments()
    {
        var memory = Memory();
        // These string calls do not touch the first constructor argument, which is passed as
        // null!.
        var kernel = new Win16TaskKernelServices(null!, memory, Ds);
        uint source = Text(memory, 0x10, "HELLO"), destination = (uint)Ds << 16 | 0x100;

        var state = Frame(memory, P(destination), P(source));
        // Two far pointers are popped, 8 bytes. The copy returns the destination pointer in DX:AX.
        Assert.Equal(8, kernel.Invoke("KERNEL.#88", ref state));
        Assert.Equal("HELLO", Win16TaskKernelServices.ReadString(memory, destination));
        Assert.Equal(destination, (uint)state.DX << 16 | state.AX);

        state = Frame(memory, P(source));
        // One pointer is popped, and AX is the length of "HELLO".
        Assert.Equal(4, kernel.Invoke("KERNEL.#90", ref state));
        Assert.Equal(5, state.AX);

        state = Frame(memory, P(Text(memory, 0x20, "abc")), P(Text(memory, 0x30, "ABD")));
        Assert.Equal(8, kernel.Invoke("USER.#471", ref state));
        // The comparison ignores case and "abc" sorts before "ABD", so it returns -1, read as
        // 0xFFFF.
        Assert.Equal(0xFFFF, state.AX);
    }

    [Fact]
    public void SystemServiceReadsModuleFileNameArguments()
    {
        var memory = Memory();
        var system = new Win16TaskSystem(memory, Ds, @"C:\GAME\GAME.EXE", @"C:\WINDOWS");
        uint buffer = (uint)Ds << 16 | 0x200;

        var state = Frame(memory, W(Ds), P(buffer), W(64));
        // A word, a pointer and a word pop 8 bytes. AX is 16, the length of C:\GAME\GAME.EXE.
        Assert.Equal(8, system.Invoke("KERNEL.#49", ref state));
        Assert.Equal(16, state.AX);
        Assert.Equal(@"C:\GAME\GAME.EXE", Win16TaskKernelServices.ReadString(memory, buffer));
    }

    [Fact]
    public void FileServicesReadSeekAndCloseThroughTheirContracts()
    {
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(directory, "DATA.BIN"), [0, 1, 2, 3, 4, 5, 6, 7, 8, 9]);
            var memory = Memory();
            using var files = new Win16TaskFiles(memory, directory);

            var state = Frame(memory, P(Text(memory, 0x10, "DATA.BIN")), P((uint)Ds << 16 | 0x100), W(0));
            // Two pointers and a mode pop 10 bytes, and AX holds the handle, not 0xFFFF.
            Assert.Equal(10, files.Invoke("KERNEL.#74", ref state));
            ushort handle = state.AX;
            Assert.NotEqual(0xFFFF, handle);

            // The dword offset 4 is pushed as a 4-byte value with origin 0. The new position comes
            // back as 4 in DX:AX.
            state = Frame(memory, W(handle), (4, 4), W(0));
            Assert.Equal(8, files.Invoke("KERNEL.#84", ref state));
            Assert.Equal(4, state.AX);
            Assert.Equal(0, state.DX);

            state = Frame(memory, W(handle), P((uint)Ds << 16 | 0x300), W(3));
            // The read starts at position 4, so the three bytes are 4, 5 and 6.
            Assert.Equal(8, files.Invoke("KERNEL.#82", ref state));
            Assert.Equal(3, state.AX);
            Assert.Equal(new byte[] { 4, 5, 6 }, memory.ReadBytes(Ds, 0x300, 3));

            state = Frame(memory, W(handle));
            // Closing pops only the handle and returns 0.
            Assert.Equal(2, files.Invoke("KERNEL.#81", ref state));
            Assert.Equal(0, state.AX);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void ProfileStringReadsSixArgumentsAndPopsThem()
    {
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            File.WriteAllLines(Path.Combine(directory, "GAME.INI"), ["[Sound]", "Volume=7", "Name=hello"]);
            var memory = Memory();
            using var profiles = new Win16TaskProfiles(memory, directory);
            uint section = Text(memory, 0x10, "Sound"), file = Text(memory, 0x20, "GAME.INI"), buffer = (uint)Ds << 16 | 0x100;

            var state = Frame(memory, P(section), P(Text(memory, 0x30, "Name")), P(Text(memory, 0x40, "x")), P(buffer), W(4), P(file));
            // Five pointers and one word pop 22 bytes. The buffer size 4 includes the terminator,
            // so only "hel" fits and AX is 3.
            Assert.Equal(22, profiles.Invoke("KERNEL.#128", ref state));
            Assert.Equal(3, state.AX);
            Assert.Equal("hel", Win16TaskKernelServices.ReadString(memory, buffer));

            state = Frame(memory, P(section), P(Text(memory, 0x50, "Missing")), W(9), P(file));
            // The key is missing, so the default 9 comes back; three pointers and a word pop 14
            // bytes.
            Assert.Equal(14, profiles.Invoke("KERNEL.#127", ref state));
            Assert.Equal(9, state.AX);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void UserStructuresReadRectArgumentsAndCdeclFormat()
    {
        var memory = Memory();
        using var user = new Win16TaskUserStructures(memory, null!, new Win16GuiHandles(), Ds);
        // The RECT at DS:0x40 is left 10, top 10, right 20, bottom 20.
        foreach (var (offset, value) in new[] { (0x40, 10), (0x42, 10), (0x44, 20), (0x46, 20) }) memory.WriteWord(Ds, (ushort)offset, (ushort)value);

        var state = Frame(memory, P((uint)Ds << 16 | 0x40), W(2), W(3));
        Assert.Equal(8, user.Invoke("USER.#78", ref state));
        // Each side moves out by the pushed amounts: left 10-2=8, top 10-3=7, right 20+2=22,
        // bottom 20+3=23.
        Assert.Equal(new ushort[] { 8, 7, 22, 23 }, Enumerable.Range(0, 4).Select(i => memory.ReadWord(Ds, (ushort)(0x40 + i * 2))));

        // wsprintf is cdecl: the last argument is pushed first and the caller pops them all.
        uint buffer = (uint)Ds << 16 | 0x400;
        // The pushes run from the last argument to the first, so buffer, format, -5, "ab" is the
        // call order. Invoke returns 0 popped bytes, and AX is 5, the length of "-5-ab".
        state = Frame(memory, P(Text(memory, 0x60, "ab")), W(-5), P(Text(memory, 0x70, "%d-%s")), P(buffer));
        Assert.Equal(0, user.Invoke("USER.#420", ref state));
        Assert.Equal(5, state.AX);
        Assert.Equal("-5-ab", Win16TaskKernelServices.ReadString(memory, buffer));
    }

    private sealed class Recorder : IWin16GuiBackend
    {
        /// <summary>
        /// Keeps every backend call in order with a copy of its arguments, and answers each one
        /// with Result.
        /// </summary>
        public readonly List<(string Module, string Function, nint[] Arguments)> Calls = [];
        public nint Result;
        public nint Call(string module, string function, ReadOnlySpan<nint> arguments)
        {
            Calls.Add((module, function, arguments.ToArray()));
            return Result;
        }
    }

    /// <summary>A native window whose SendMessageW answers text requests into the buffer it is given.</summary>
    private sealed class TextWindow : IWin16GuiBackend
    {
        public string? Spec;
        public nint Call(string module, string function, ReadOnlySpan<nint> arguments)
        {
            var a = arguments.ToArray();
            // Copies the text and its terminator as UTF-16 into the caller's buffer.
            // GetClassNameW's buffer is its second argument; a sent message's buffer is its
            // fourth, lParam.
            void Put(string text) { var chars = (text + "\0").ToCharArray(); System.Runtime.InteropServices.Marshal.Copy(chars, 0, a[function == "GetClassNameW" ? 1 : 3], chars.Length); }
            // The message number is looked at only for SendMessageW; any other call matches with
            // 0.
            switch (function, function == "SendMessageW" ? a[1] : 0)
            {
                case ("GetClassNameW", _): Put("ListBox"); return 7;
                case (_, 0x0D): Put("Title"); return 5;
                // The four message numbers here are the native ones the host sends; the guest
                // sends 0x0D, 0x40A and 0x40E below.
                case (_, 0x18A): return 4;
                case (_, 0x189): Put("Item"); return 4;
                // Stores the native string it is sent so the test can compare it.
                case (_, 0x18D): Spec = System.Runtime.InteropServices.Marshal.PtrToStringUni(a[3]); return 0;
            }
            return 0;
        }
    }

    [Fact]
    public void WindowTextMessagesGoThroughNativeBuffers()
    {
        var memory = Memory();
        var backend = new TextWindow();
        var handles = new Win16GuiHandles();
        using var host = new Win16TaskWindowHost(memory, null!, null!, backend, handles, null!, new MachineState { DS = Ds });
        // The native value 0x1234 is registered as a window and gets back the 16-bit handle the
        // guest pushes.
        ushort window = handles.Add(0x1234, Win16GuiHandleKind.Window);
        uint buffer = (uint)Ds << 16 | 0x200;
        // WM_GETTEXT, and the list box's LB_GETTEXT (WM_USER+10), copy the native text back into the guest buffer.
        var state = Frame(memory, W(window), W(0x0D), W(16), P(buffer));
        // Three words and a pointer pop 10 bytes. The native text is copied into the guest buffer,
        // and its length goes to AX.
        Assert.Equal(10, host.Invoke("USER.#111", ref state));
        Assert.Equal(("Title", 5), (Win16TaskKernelServices.ReadString(memory, buffer), state.AX));
        // The native backend gets 0x189 for this guest 0x40A and answers "Item".
        state = Frame(memory, W(window), W(0x40A), W(0), P(buffer));
        host.Invoke("USER.#111", ref state);
        Assert.Equal(("Item", 4), (Win16TaskKernelServices.ReadString(memory, buffer), state.AX));
        // LB_DIR (WM_USER+14) hands the file specification over as native text.
        state = Frame(memory, W(window), W(0x40E), W(0), P(Text(memory, 0x300, "*.DAT")));
        host.Invoke("USER.#111", ref state);
        Assert.Equal("*.DAT", backend.Spec);
    }

    [Fact]
    public void GuiPlanForwardsArgumentsInDeclaredOrder()
    {
        var memory = Memory();
        // 15 also equals 10 times 6 divided by 4, but AX takes whatever the backend returns.
        var backend = new Recorder { Result = 15 };
        using var gui = new Win16TaskGui(memory, backend);

        var state = Frame(memory, W(10), W(6), W(4));
        // Three words pop 6 bytes, and they are forwarded in declared order as 10, 6, 4.
        Assert.Equal(6, gui.Invoke("GDI.#128", ref state));
        var call = backend.Calls.Single();
        Assert.Equal(("KERNEL32", "MulDiv"), (call.Module, call.Function));
        Assert.Equal(new nint[] { 10, 6, 4 }, call.Arguments);
        Assert.Equal(15, state.AX);

        ushort dc = gui.Handles.Add(0x1234, Win16GuiHandleKind.Dc);
        // Five words and a dword pop 14 bytes. The -2 arrives sign-extended, the dword arrives
        // whole, and the 16-bit dc becomes the native 0x1234.
        state = Frame(memory, W(dc), W(1), W(-2), W(3), W(4), (0x00550009, 4));
        Assert.Equal(14, gui.Invoke("GDI.#29", ref state));
        call = backend.Calls.Last();
        Assert.Equal(("GDI32", "PatBlt"), (call.Module, call.Function));
        Assert.Equal(new nint[] { 0x1234, 1, -2, 3, 4, 0x00550009 }, call.Arguments);

        // A handle the task's table does not hold skips the native call and returns the plan's failure value.
        backend.Calls.Clear(); state = Frame(memory, W(dc + 1), W(1), W(2), W(3), W(4), (0x00550009, 4));
        Assert.Equal(14, gui.Invoke("GDI.#29", ref state));
        Assert.Empty(backend.Calls);
        Assert.Equal(0, state.AX);
    }
}
