/*
 * Turns one legacy executable into a native AMD64 program, placed with its required assets and
 * converted help files in the output folder. Inputs, the output location and every companion are
 * checked first. Existing companions must match byte for byte, and only absent ones are written.
 * The compiled image is checked structurally and by SHA-256 against the compiler's manifest.
 * Everything is then written to uniquely named temp files in the output folder and moved into
 * place, with the executable last. On failure, published files and created directories are removed
 * in reverse order, and any remaining temp files are always deleted.
 */
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using Translator.ChipsChallenge;
using Translator.Linker;
using Win16_Runtime;

namespace Translator.Delivery;

/// <summary>Options for converting one Windows executable.</summary>
public sealed record TranslationRequest(string Input, string? Output = null);

/// <summary>Progress messages shown while converting an executable.</summary>
public sealed record TranslationProgress(string Stage, string Message);

/// <summary>Result of a successful translation.</summary>
public sealed record TranslationResult(string Output, string Sha256, IReadOnlyList<string> CopiedAssets);

public sealed class TranslationService
{
    /// <summary>
    /// Each of these must exist and be non-empty beside the input. In the output folder it is
    /// either written or verified identical.
    /// </summary>
    public static IReadOnlyList<string> RequiredAssets { get; } = Array.AsReadOnly(new[] { "CHIPS.DAT", "BLIP2.WAV", "BUMMER.WAV", "CLICK3.WAV", "DITTY1.WAV", "DOOR.WAV", "OOF3.WAV", "POP2.WAV", "STRIKE.WAV", "TELEPORT.WAV", "WATER2.WAV", "CHIP01.MID", "CHIP02.MID" });
    /// <summary>
    /// Runs the synchronous translation on the thread pool; progress reports also serve as
    /// cancellation checkpoints.
    /// </summary>
    public Task<TranslationResult> TranslateAsync(TranslationRequest request, IProgress<TranslationProgress>? progress = null, CancellationToken cancellationToken = default) => Task.Run(() => Translate(request, progress, cancellationToken), cancellationToken);

    private static TranslationResult Translate(TranslationRequest request, IProgress<TranslationProgress>? progress, CancellationToken token)
    {
        // Each progress report is also a point where cancellation can stop the work.
        void Report(string stage, string message) { progress?.Report(new(stage, message)); token.ThrowIfCancellationRequested(); }
        Report("Validating", "Checking the original executable and required companion files…");
        string input = Path.GetFullPath(request.Input); string source = Path.GetDirectoryName(input)!;
        string output = Path.GetFullPath(request.Output ?? Path.Combine(source, "CHIPS64.EXE")); string outDir = Path.GetDirectoryName(output)!;
        if (!Path.GetExtension(output).Equals(".exe", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Choose an output filename ending in .exe.");
        // Refusing an existing output path guarantees the final move never replaces anything.
        if (File.Exists(output) || Directory.Exists(output)) throw new IOException("Output already exists: " + output + ". Choose another filename or move it yourself before retrying. Nothing was replaced.");
        if (!Directory.Exists(outDir)) throw new DirectoryNotFoundException("Output folder does not exist: " + outDir + ". Choose an existing writable folder.");
        byte[] original = ReadRequired(input); SupportedChipsSource.Validate(original);
        byte[] wep = ReadRequired(Path.Combine(source, "WEP4UTIL.DLL")); Win16ExportContracts.VerifyWepImage(wep);
        var companions = RequiredAssets.Select(name => (name, data: ReadRequired(Path.Combine(source, name)))).ToArray();
        if (companions.Any(c => c.data.Length == 0)) throw new InvalidDataException("A required game asset is empty. Restore the original companion files and retry.");

        // Help planning can throw for dynamic or unresolvable names before anything is written.
        var helpConversions = HelpFileConversion.Plan(original, wep, input, output);
        var expectedCompanions = companions.Concat(helpConversions.Select(file => (file.RelativePath, file.Bytes)));
        var companionWrites = new List<(string Path, byte[] Bytes)>();
        foreach (var (name, expected) in expectedCompanions)
        {
            string path = Path.Combine(outDir, name);
            // Existing directories between a companion and the output folder must not be reparse
            // points. Missing ones are created only during publishing.
            for (var parent = Path.GetDirectoryName(path); parent != null && !parent.Equals(outDir, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
                if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                    throw new NotSupportedException("Output help folders must not traverse symbolic links: " + name);
            if (File.Exists(path))
            {
                // An existing companion with different contents aborts the whole run, so earlier
                // files and saves are never overwritten.
                if (!File.ReadAllBytes(path).AsSpan().SequenceEqual(expected)) throw new IOException("Companion file differs in the output folder: " + path + ". Choose another folder; existing files and saves will not be replaced.");
            }
            else
            {
                if (Directory.Exists(path)) throw new IOException("A folder occupies the required companion filename: " + path + ".");
                companionWrites.Add((path, expected));
            }
        }
        // Runs after the comparison loop and re-enumerates the lazy concatenation of assets and
        // help files.
        if (expectedCompanions.Any(asset => Path.GetFileName(output).Equals(asset.Item1, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("The output must not use a companion filename.");
        long companionBytes = companionWrites.Sum(c => c.Bytes.Length);
        // Early estimate of companion bytes plus 64 MiB before compiling. The second check uses
        // the real executable size plus 1 MiB.
        CheckSpace(outDir, companionBytes + 64L*1024*1024);
        var staged = new List<(string Temp, string Final)>();
        var written = new List<string>();
        var created = new List<string>();
        try
        {
            // CreateNew reserves a unique placeholder and fails rather than overwrite. It stays
            // first in the staged list so it can be moved last.
            string stagedPath = Path.Combine(outDir, ".chips64-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (new FileStream(stagedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            staged.Add((stagedPath, output));
            Report("Translating", "Translating the original application. Cancellation will discard the result…");
            var compilation = NeProductionCompiler.Compile(original, new(output, wep, true, true));
            token.ThrowIfCancellationRequested();
            byte[] executable = compilation.Executable ?? throw new InvalidDataException("Translation did not produce an executable.");
            Report("ValidatingOutput", "Checking the native executable before publishing…");
            ValidateExecutable(executable);
            string executableIdentity = Convert.ToHexString(SHA256.HashData(executable)).ToLowerInvariant();
            // The hash must equal the manifest's recorded hash, and the manifest must list at
            // least one resource.
            if (executableIdentity != compilation.Manifest.Package?.ExecutableSha256 || compilation.Manifest.Package.Resources.Count == 0) throw new InvalidDataException("Generated executable identity did not match the translation result.");
            CheckSpace(outDir, companionBytes + executable.Length + 1024L*1024);
            WriteStaged(stagedPath, executable);
            foreach (var file in companionWrites)
            {
                token.ThrowIfCancellationRequested(); string temp = Path.Combine(outDir, ".chips64-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                staged.Add((temp, file.Path)); WriteStaged(temp, file.Bytes);
            }
            Report("Publishing", "Publishing the validated executable and companion files…");
            // Companions are moved first and the executable last, so it appears only once all its
            // files are in place.
            foreach (var (temp, final) in staged.Skip(1).Concat(staged.Take(1)))
            {
                token.ThrowIfCancellationRequested(); string parent = Path.GetDirectoryName(final)!;
                // Missing ancestors are pushed innermost first, so popping creates the outermost
                // first; each is recorded for rollback.
                var missing = new Stack<string>(); for (string? d = parent; d != null && !Directory.Exists(d); d = Path.GetDirectoryName(d)) missing.Push(d);
                while (missing.TryPop(out string? d)) { Directory.CreateDirectory(d); created.Add(d); }
                // With overwrite disabled, a file that appeared since the checks makes the move
                // throw and triggers rollback.
                File.Move(temp, final, overwrite: false); written.Add(final);
            }
            return new(output, executableIdentity, companionWrites.Select(c => c.Path).ToArray());
        }
        catch
        {
            foreach (string file in written.AsEnumerable().Reverse()) File.Delete(file);
            // Non-recursive deletion; an IOException, as for a directory that is not empty, is
            // ignored.
            foreach (string directory in created.AsEnumerable().Reverse()) { try { Directory.Delete(directory, false); } catch (IOException) { } }
            throw;
        }
        finally { foreach (var temp in staged) if (File.Exists(temp.Temp)) File.Delete(temp.Temp); }
    }
    static byte[] ReadRequired(string path) => File.Exists(path) ? File.ReadAllBytes(path) : throw new FileNotFoundException("Required input is missing: " + path + ". Restore it beside the original CHIPS.EXE and retry.", path);
    /// <summary>
    /// Opens the existing placeholder rather than creating a file, and flushes to disk before the
    /// later move.
    /// </summary>
    static void WriteStaged(string path, byte[] bytes) { using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None); stream.Write(bytes); stream.Flush(flushToDisk: true); }
    /// <summary>
    /// The MiB figure truncates and then adds one, e.g. 70,000,000 bytes gives 66 + 1 = 67 MiB.
    /// </summary>
    static void CheckSpace(string directory, long required) { var drive = new DriveInfo(Path.GetPathRoot(directory)!); if (drive.AvailableFreeSpace < required) throw new IOException($"Not enough free space in {directory}. Free at least {(required / 1024 / 1024) + 1} MiB and retry."); }
    public static void ValidateExecutable(byte[] executable)
    {
        using var memory = new MemoryStream(executable, writable: false);
        using var pe = new PEReader(memory);
        var headers = pe.PEHeaders;
        PEHeader image = headers.PEHeader ?? throw new InvalidDataException("Output has no PE header.");
        // The image must be AMD64 PE32+ for the GUI subsystem with no CLR header, and it needs
        // non-empty import, exception and base-relocation directories.
        if (headers.CoffHeader.Machine != Machine.Amd64 || image.Magic != PEMagic.PE32Plus || image.Subsystem != Subsystem.WindowsGui || image.CorHeaderTableDirectory.Size != 0 || image.ImportTableDirectory.Size == 0 || image.ExceptionTableDirectory.Size == 0 || image.BaseRelocationTableDirectory.Size == 0) throw new InvalidDataException("Output is not the expected CLR-free native AMD64 GUI executable.");
        // Each section's raw data must lie inside the byte array, and no section may be both
        // executable and writable.
        foreach (var section in headers.SectionHeaders)
            if (section.PointerToRawData < 0 || section.SizeOfRawData < 0 || (long)section.PointerToRawData + section.SizeOfRawData > executable.Length || (section.SectionCharacteristics & (SectionCharacteristics.MemExecute | SectionCharacteristics.MemWrite)) == (SectionCharacteristics.MemExecute | SectionCharacteristics.MemWrite)) throw new InvalidDataException("Output contains invalid or writable executable sections.");
        // The entry point must fall within the virtual range of a section marked executable.
        bool entryFound = headers.SectionHeaders.Any(s => image.AddressOfEntryPoint >= s.VirtualAddress && image.AddressOfEntryPoint < (long)s.VirtualAddress + s.VirtualSize && (s.SectionCharacteristics & SectionCharacteristics.MemExecute) != 0);
        if (!entryFound) throw new InvalidDataException("Output entry point is outside executable code.");
    }
}
