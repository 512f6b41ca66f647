/*
 * Assembles a small Win16 NE program and a utility module with the Iced assembler and
 * NeImageBuilder, then compiles both with NeProductionCompiler into a native x86-64 Windows
 * executable. Each run writes the executable into a fresh temporary directory, starts Xvfb for a
 * display, runs the program under Wine through a batch file, and parses the echoed exit code. One
 * test corrupts single bytes of the output to check the manifest's exit codes. The other checks
 * that the translated program's window, timer, keyboard, file and profile calls leave the expected
 * GAME.INI contents.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Iced.Intel;
using Translator.Linker;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace ChipShift64.Tests;

/// <summary>Runs a translated executable under wine64 with an X display (Xvfb); skipped where that cannot run.</summary>
public sealed class WineFactAttribute : FactAttribute
{
    /// <summary>
    /// Null when no candidate exists, which the constructor turns into a skip.
    /// </summary>
    internal static readonly string? Wine = new[] { "/usr/lib/wine/wine64", "/usr/bin/wine64", "/usr/bin/wine" }.FirstOrDefault(File.Exists);

    public WineFactAttribute()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64 || !RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            Skip = "Runs a native x86-64 Windows executable under Wine, which needs an x86-64 Linux machine.";
        else if (Wine is null || !File.Exists("/usr/bin/Xvfb"))
            Skip = "wine64 or Xvfb is not installed (.ci/run installs both).";
    }
}

public sealed class NativePackageTests
{
    // Data segment offsets of the made program.
    private const ushort Hwnd = 0x10, Painted = 0x12, Module = 0x14, MmName = 0xF0, ProcName = 0x1D0, Procedure = 0x1E4, WndClass = 0x20, Msg = 0x40, PaintStruct = 0x60, ClassName = 0x80,
        Title = 0x90, DataFile = 0xA0, IniFile = 0xB0, Section = 0xC0, Key = 0xC8, Fallback = 0xD0, KeyData = 0xD8,
        KeyResult = 0xE0, OfStruct = 0x100, FileBuffer = 0x190, ProfileBuffer = 0x1B0;

    /// <summary>
    /// A Win16 program that registers a class, creates, shows and paints a window (GDI PatBlt), reads
    /// DATA.TXT and a GAME.INI string, calls an MMSYSTEM procedure through LoadLibrary and GetProcAddress, then runs a PeekMessage loop: the first WM_TIMER posts a
    /// WM_KEYDOWN, whose handler writes what was read back to GAME.INI (only after a paint) and
    /// destroys the window; WM_DESTROY posts the quit message and the loop ends with INT 21h 4Ch.
    /// </summary>
    private static byte[] Program()
    {
        // Each far call site, with the module and ordinal it must be bound to, waits here until
        // the code is assembled and the label offsets are known.
        var imports = new List<(Label Site, string Module, ushort Ordinal)>();
        Label procedure = default;
        var assembler = new Assembler(16);
        var a = assembler;
        // Emits the far call opcode 0x9A with a zero far pointer. The label marks the opcode, so
        // the pointer to bind starts one byte later.
        void Call(string module, ushort ordinal) { var l = a.CreateLabel(); a.Label(ref l); imports.Add((l, module, ordinal)); a.db(0x9A, 0, 0, 0, 0); }
        // Pushes DS and then the offset, so the callee finds a far pointer into the data segment.
        void Far(ushort offset) { a.push(ds); a.push(offset); }
        procedure = a.CreateLabel();
        Label loop = a.CreateLabel(), done = a.CreateLabel();
        Call("KERNEL", 91); // InitTask: DI the instance
        // The segment halves of the window procedure (+4, matching the offset at +2) and of the
        // class name (+24, matching +22), plus the instance, are known only at run time and so are
        // stored here; the fixed fields are written into data further down.
        a.mov(__word_ptr[WndClass + 4], cs); a.mov(__word_ptr[WndClass + 10], di); a.mov(__word_ptr[WndClass + 24], ds);
        Far(WndClass); Call("USER", 57); // RegisterClass
        Far(ClassName); Far(Title); a.push(0x00CF); a.push(0); // WS_OVERLAPPEDWINDOW
        a.push(10); a.push(10); a.push(200); a.push(150); a.push(0); a.push(0); a.push(di); a.push(0); a.push(0);
        Call("USER", 41); // CreateWindow
        a.mov(__word_ptr[Hwnd], ax);
        a.push(ax); a.push(1); Call("USER", 42); // ShowWindow
        a.push(__word_ptr[Hwnd]); Call("USER", 124); // UpdateWindow
        a.push(__word_ptr[Hwnd]); a.push(1); a.push(10); a.push(0); a.push(0); Call("USER", 10); // SetTimer without a procedure
        Far(DataFile); Far(OfStruct); a.push(0); Call("KERNEL", 74); // OpenFile(OF_READ)
        // The handle is kept in BX because AX is replaced by _lread's result before _lclose needs
        // it. At most 15 bytes land in the 32-byte FileBuffer, which stays zero-terminated because
        // the data array starts zeroed.
        a.mov(bx, ax); a.push(ax); Far(FileBuffer); a.push(15); Call("KERNEL", 82); // _lread
        a.push(bx); Call("KERNEL", 81); // _lclose
        // The 32-byte limit fills exactly the space from 0x1B0 up to ProcName at 0x1D0.
        Far(Section); Far(Key); Far(Fallback); Far(ProfileBuffer); a.push(32); Far(IniFile); Call("KERNEL", 128); // GetPrivateProfileString
        Far(MmName); Call("KERNEL", 95); a.mov(__word_ptr[Module], ax); // LoadLibrary("MMSYSTEM.DLL")
        // The far address comes back in DX:AX and is stored as the dword the indirect far call
        // below uses.
        a.push(ax); Far(ProcName); Call("KERNEL", 50); a.mov(__word_ptr[Procedure], ax); a.mov(__word_ptr[Procedure + 2], dx); // GetProcAddress
        a.call(__dword_ptr[Procedure]); // waveOutGetNumDevs
        a.push(__word_ptr[Module]); Call("KERNEL", 96); // FreeLibrary
        a.Label(ref loop);
        Far(Msg); a.push(0); a.push(0); a.push(0); a.push(1); Call("USER", 109); // PeekMessage(PM_REMOVE)
        // A zero result means no message was waiting, so the loop polls again.
        a.or(ax, ax); a.jz(loop);
        // The message number is the word at Msg+2.
        a.cmp(__word_ptr[Msg + 2], 0x12); a.je(done); // WM_QUIT
        Far(Msg); Call("USER", 113); Far(Msg); Call("USER", 114); // TranslateMessage, DispatchMessage
        a.jmp(loop);
        a.Label(ref done);
        // Function 4Ch with AL = 0 ends the program with exit code 0, the code the tests expect
        // from a normal run.
        a.mov(ax, 0x4C00); a.@int(0x21);

        // The window procedure: [bp+6] lParam, [bp+10] wParam, [bp+12] message, [bp+14] window.
        Label paint = a.CreateLabel(), timer = a.CreateLabel(), key = a.CreateLabel(), destroy = a.CreateLabel(), zero = a.CreateLabel(), skip = a.CreateLabel();
        a.Label(ref procedure);
        // The handler takes five argument words (offsets 6 to 14), which every exit removes with
        // retf 10.
        a.push(bp); a.mov(bp, sp);
        a.mov(ax, __word_ptr[bp + 12]);
        a.cmp(ax, 0x0F); a.je(paint);
        a.cmp(ax, 0x113); a.je(timer);
        a.cmp(ax, 0x100); a.je(key);
        a.cmp(ax, 2); a.je(destroy);
        // Pushes the five argument words from bp+14 down to bp+6, so DefWindowProc receives them
        // in the order the procedure got them.
        for (var offset = 14; offset >= 6; offset -= 2) a.push(__word_ptr[bp + offset]);
        Call("USER", 107); // DefWindowProc
        a.pop(bp); a.retf(10);
        a.Label(ref paint);
        a.push(__word_ptr[bp + 14]); Far(PaintStruct); Call("USER", 39); // BeginPaint
        // The device context is pushed twice. One copy is SelectObject's first argument together
        // with the stock brush, and the other stays on the stack for PatBlt.
        a.push(ax); a.push(ax); a.push(4); Call("GDI", 87); a.push(ax); Call("GDI", 45); // SelectObject(dc, GetStockObject(BLACK_BRUSH))
        // The saved context comes back into AX. The raster operation is pushed as two words, high
        // then low.
        a.pop(ax); a.push(ax); a.push(0); a.push(0); a.push(16); a.push(16); a.push(0x00F0); a.push(0x0021); Call("GDI", 29); // PatBlt(PATCOPY)
        // PatBlt's nonzero result marks a successful paint, which gates the profile writes in the
        // key handler.
        a.mov(__word_ptr[Painted], ax);
        a.push(__word_ptr[bp + 14]); Far(PaintStruct); Call("USER", 40); // EndPaint
        a.jmp(zero);
        a.Label(ref timer);
        a.push(__word_ptr[bp + 14]); a.push(1); Call("USER", 12); // KillTimer
        a.push(__word_ptr[bp + 14]); a.push(0x100); a.push(0x41); a.push(0); a.push(1); Call("USER", 110); // PostMessage(WM_KEYDOWN, 'A')
        a.jmp(zero);
        a.Label(ref key);
        // Without a paint, the window is still destroyed, but GAME.INI gets no Data or Result
        // lines, so the Wine test's INI checks also prove painting ran.
        a.cmp(__word_ptr[Painted], 0); a.je(skip);
        Far(Section); Far(KeyData); Far(FileBuffer); Far(IniFile); Call("KERNEL", 129); // WritePrivateProfileString
        // Writes the value GetPrivateProfileString read earlier back under the Result key.
        Far(Section); Far(KeyResult); Far(ProfileBuffer); Far(IniFile); Call("KERNEL", 129);
        a.Label(ref skip);
        a.push(__word_ptr[bp + 14]); Call("USER", 53); // DestroyWindow
        a.jmp(zero);
        a.Label(ref destroy);
        a.push(0); Call("USER", 6); // PostQuitMessage(0)
        a.Label(ref zero);
        // Handled messages return 0 in DX:AX.
        a.xor(ax, ax); a.xor(dx, dx); a.pop(bp); a.retf(10);

        var stream = new MemoryStream();
        // ReturnNewInstructionOffsets is needed for GetLabelRIP to report label offsets. Code
        // starts at 0, so each offset fits in 16 bits.
        var result = a.Assemble(new StreamCodeWriter(stream), 0, BlockEncoderOptions.ReturnNewInstructionOffsets);
        ushort At(Label label) => (ushort)result.GetLabelRIP(label);
        var data = new byte[0x200];
        // Strings are ASCII with a terminating zero. The offsets leave room: ProcName at 0x1D0
        // plus 18 bytes ends before Procedure at 0x1E4, and Procedure's dword ends before 0x200.
        void Put(ushort offset, string text) => System.Text.Encoding.ASCII.GetBytes(text + "\0").CopyTo(data, offset);
        BitConverter.GetBytes((ushort)3).CopyTo(data, WndClass); // CS_HREDRAW | CS_VREDRAW
        BitConverter.GetBytes(At(procedure)).CopyTo(data, WndClass + 2);
        BitConverter.GetBytes((ushort)6).CopyTo(data, WndClass + 16); // COLOR_WINDOW + 1
        BitConverter.GetBytes(ClassName).CopyTo(data, WndClass + 22);
        Put(ClassName, "MadeClass"); Put(Title, "Made"); Put(DataFile, "DATA.TXT"); Put(IniFile, "GAME.INI");
        Put(Section, "Game"); Put(Key, "Name"); Put(Fallback, "none"); Put(KeyData, "Data"); Put(KeyResult, "Result"); Put(MmName, "MMSYSTEM.DLL"); Put(ProcName, "waveOutGetNumDevs");
        var ne = new NeImageBuilder { AutoDataSegment = 2, StartSegment = 1, StartOffset = 0 };
        ne.Code(stream.ToArray()); ne.Data(data);
        // Each import is bound at its label plus one, the far pointer following the 0x9A opcode.
        foreach (var (site, module, ordinal) in imports) ne.ImportOrdinal(1, [(ushort)(At(site) + 1)], module, ordinal);
        // Exports the window procedure from segment 1 at its assembled offset.
        ne.Export(1, At(procedure), "WNDPROC");
        // The bitmap here is the one resource of that type that the exit-code test later locates
        // in the package.
        ne.Resource(NeImageBuilder.RtMenu, 1, NeImageBuilder.Menu(new NeImageBuilder.MenuItem("&Game", Items: [new("E&xit", 100)])))
            .Resource(NeImageBuilder.RtBitmap, 2, NeImageBuilder.Bitmap(2, 2, 1, [0, 0xFFFFFF], [0, 1, 1, 0]));
        return ne.Build();
    }

    /// <summary>A made utility image: one exported procedure and a dialog resource.</summary>
    private static byte[] Utility()
    {
        var ne = new NeImageBuilder { ModuleName = "WEP4UTIL", Flags = 0x8001, AutoDataSegment = 2 };
        // The utility's code is a single retf, exported as the entry at offset 0.
        ne.Code(NeImageBuilder.Assemble(a => a.retf())); ne.Data(new byte[16]);
        ne.Export(1, 0, "WEP");
        ne.Resource(NeImageBuilder.RtDialog, 100, NeImageBuilder.Dialog("About", 0, 0, 100, 50, 0x80C80040,
            new NeImageBuilder.DialogItem(1, 0x80, "OK", 30, 30, 40, 14)));
        return ne.Build();
    }

    /// <summary>
    /// Both tests build the same two images and differ only in enterOriginalStartup.
    /// </summary>
    private static NeProductionCompilation Compile(bool enterOriginalStartup) =>
        NeProductionCompiler.Compile(Program(), new("MADE.EXE", Utility(), EmitDevelopmentPackage: true, EnterOriginalStartup: enterOriginalStartup));

    /// <summary>Runs the executable under Wine on a fresh Xvfb display and returns its exit code.</summary>
    private static int Run(string directory, byte[] executable)
    {
        // The name MADE.EXE is the one RUN.BAT starts.
        var path = Path.Combine(directory, "MADE.EXE");
        File.WriteAllBytes(path, executable);
        // -displayfd picks a free display and writes its number to standard output.
        using var xvfb = Process.Start(new ProcessStartInfo("/usr/bin/Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            // Blocks until Xvfb reports the display number it picked.
            var display = ":" + xvfb.StandardOutput.ReadLine();
            // A Unix exit status keeps 8 bits, so a batch file echoes the full Windows exit code.
            File.WriteAllText(Path.Combine(directory, "RUN.BAT"), "@MADE.EXE\r\n@echo %ERRORLEVEL%\r\n");
            // cmd runs the batch file inside Wine, so the echoed ERRORLEVEL is the only text
            // expected on standard output.
            var start = new ProcessStartInfo(WineFactAttribute.Wine!, "cmd /c RUN.BAT") { UseShellExecute = false, WorkingDirectory = directory, RedirectStandardError = true, RedirectStandardOutput = true };
            start.EnvironmentVariables["DISPLAY"] = display;
            start.EnvironmentVariables["WINEDEBUG"] = "-all";
            start.EnvironmentVariables["WINEDLLOVERRIDES"] = "mscoree,mshtml=";
            using var wine = Process.Start(start)!;
            // Both streams are drained as they fill, so a full pipe cannot stall Wine. Standard
            // error is read and discarded.
            var output = wine.StandardOutput.ReadToEndAsync(); wine.StandardError.ReadToEndAsync();
            if (!wine.WaitForExit(180_000)) { wine.Kill(); throw new TimeoutException("The translated program did not end within 180 s."); }
            // Reading Result here cannot block, because WaitForExit has already returned.
            return int.Parse(output.Result.Trim());
        }
        finally { xvfb.Kill(); }
    }

    [WineFact]
    public void DevelopmentPackageExitsWithTheManifestCodeForEachOutcome()
    {
        var compilation = Compile(false);
        var package = compilation.Manifest.Package!;
        var executable = compilation.Executable!;
        // Offset of .rdata in the file, whose first byte the task-image check reads.
        var image = package.Sections.Single(s => s.Name == ".rdata").FileOffset; // the task image opens .rdata
        var bitmap = package.Resources.Single(r => r.Module == "CHIPS" && r.Type.Id == NeImageBuilder.RtBitmap);
        // Each patch starts from a fresh copy, so the runs never see one another's corruption.
        byte[] Patched(int at, byte value) { var copy = executable.ToArray(); copy[at] = value; return copy; }
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            Assert.Equal(0, Run(directory, executable));
            // Zeroing the first byte of .rdata must give the exit code 10.
            Assert.Equal(10, Run(directory, Patched(image, 0))); // not a task image
            // The code includes the resource's index, so it tells which bitmap failed.
            Assert.Equal(4000 + bitmap.Index, Run(directory, Patched(image + bitmap.DescriptorPayloadOffset, 0))); // BITMAPINFOHEADER size 0
            // Ties the three codes used in this test to entries in the manifest.
            Assert.True(new[] { 10, 30, 4000 }.All(package.ExitCodes.ContainsKey));
            // An import stub (mov r8d, module; mov r9d, ordinal; jmp dispatch) naming an ordinal no service has.
            var application = Compile(true).Executable!;
            // In the stub, bytes 0 to 5 are the module move, 6 and 7 begin the ordinal move, and
            // byte 8 is the low byte of its ordinal 91.
            var stub = application.AsSpan().IndexOf(new byte[] { 0x41, 0xB8, 1, 0, 0, 0, 0x41, 0xB9, 91, 0, 0, 0, 0xE9 });
            Assert.True(stub > 0);
            var refused = application.ToArray();
            // Ordinal 92 is one that no service handles, so startup must end with exit code 30.
            refused[stub + 8] = 92;
            Assert.Equal(30, Run(directory, refused));
        }
        finally { Directory.Delete(directory, true); }
    }

    [WineFact]
    public void TranslatedProgramRunsItsWindowTimerKeyboardFileAndProfileUnderWine()
    {
        // This run enters the program's own startup, so its window, timer and message loop
        // actually execute.
        var compilation = Compile(true);
        Translator.Delivery.TranslationService.ValidateExecutable(compilation.Executable!);
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            File.WriteAllText(Path.Combine(directory, "DATA.TXT"), "hello");
            // The Name key supplies Chip, so the read does not fall back to "none".
            File.WriteAllText(Path.Combine(directory, "GAME.INI"), "[Game]\r\nName=Chip\r\n");
            Assert.Equal(0, Run(directory, compilation.Executable!));
            var ini = File.ReadAllText(Path.Combine(directory, "GAME.INI"));
            // The five bytes read from DATA.TXT.
            Assert.Contains("Data=hello", ini);
            // The profile value read at startup, written back by the key handler.
            Assert.Contains("Result=Chip", ini);
        }
        finally { Directory.Delete(directory, true); }
    }
}
